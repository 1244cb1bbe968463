namespace Selbevex.Audio;

/// <summary>One point a sweep chart marks at a phase: a frequency in Hz, drawn at a weight from 0 (hidden) to 1.</summary>
public readonly record struct SweepMarker(double Hz, float Weight);
