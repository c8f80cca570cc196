/*
 * Pairs a field path with a short error code string.
 */
namespace Fentevex.Core.Validation;

public sealed record ValidationError(string Field, string Code);
