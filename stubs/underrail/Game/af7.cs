/*
 * Stand-in for the game's type af7 (not the real game): a named game script, as the game's script
 * table (ea5) holds it: run with the one who started it, the one it is about and its arguments.
 */
using System.Collections.Generic;

public delegate void af7(c5x initiator, c5x target, Dictionary<string, object> args);
