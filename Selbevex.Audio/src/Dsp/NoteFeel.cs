/*
 * Names three note feels: straight, dotted and triplet.
 */
namespace Selbevex.Audio.Dsp;

public enum NoteFeel { Straight, Dotted, Triplet }
