namespace Selbevex.Audio;

public enum LegacyLimiterStaging { TwoTaps, OutputOnly, Off }

public enum LfoMode { Once, Infinite, PingPong, Reverse }

public enum LookaheadMode { Latent, Compensate, Scheduling = Compensate, Deferred = Compensate }

public enum MetronomeSound { Click, Beep, Wood }

// Which note a voice's output is attributed to.
public enum NoteAttribution { PerVoice, MostRecentNote, None }
