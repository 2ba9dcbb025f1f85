namespace BribeRex;

public enum SessionState { Getrennt, Verbinde, Verbunden, Unterbrochen, Beendet }
public enum Quality { Unbekannt, SehrGut, Gut, Maessig, Schlecht }
