/*
 * The payload of SwarmEvents' wave events: whether the wave is a boss wave, and the stage being
 * played when it fired.
 */
using Il2CppContent.Scripts.Data_Management.Stages;

namespace SwarmKit.Models;

/// <summary>
/// A wave as the native event reports it, with the stage read from <c>Game.CurrentStage</c>.
/// </summary>
public sealed record WaveContext(bool IsBoss, StageSo? Stage);
