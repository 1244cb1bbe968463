/*
 * Classifies ports by direction, value kind and update rate.
 */
namespace Selbevex.Audio;

public enum PortDirection { Input, Output }

public enum PortKind { Generic, Level, Pitch, Seconds, Choice, Gate, Hertz, Content }

public enum PortRate { Control, Audio }
