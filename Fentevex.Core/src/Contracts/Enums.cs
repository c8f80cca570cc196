/*
 * Enumerations for contract data: device platforms, client log severities and feedback kinds.
 */
namespace Fentevex.Core.Contracts;

public enum DevicePlatform { Android, iOS, Web }
public enum ClientLogLevel { Warning, Error, Critical }
public enum FeedbackKind { Idea, Problem, Praise }
