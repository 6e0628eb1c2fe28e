// Stand-in for the game's plants: the slow update that grows a plant over game time (Convenience growth speed).
using UnityEngine;

public partial class Plant
{
    public void Update() => SUpdate(Time.time);
}
