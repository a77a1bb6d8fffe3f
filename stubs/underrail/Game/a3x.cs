/*
 * Stand-in for the game's type a3x (not the real game): the arguments of a mouse event the screen
 * handles.
 */
using System;

public class a3x : EventArgs
{
}
