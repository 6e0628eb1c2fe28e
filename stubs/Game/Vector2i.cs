// Stand-in for the game's integer grid position.
using System;

[Serializable]
public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public override string ToString() => "(" + x + ", " + y + ")";
}
