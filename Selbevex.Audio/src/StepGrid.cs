namespace Selbevex.Audio;

// The state of one step in a step grid.
public enum StepState : byte { Off = 0, On = 1, Tie = 2 }

// The four gestures the radial display maps: paint a regular grid, empty it, move a step's end, or write a
// laid-out length out to every step's own end.
public enum StepGridGesture { PaintOn, PaintOff, Stretch, Length }
