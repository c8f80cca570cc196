/*
 * Defines the states a goal can be in, from having no data to being achieved.
 */
namespace Fentevex.Core.Analytics;

public enum GoalState { NoData, OnTrack, AtRisk, Missed, Achieved }
