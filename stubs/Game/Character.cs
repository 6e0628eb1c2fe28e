// Stand-in for the game's characters: Character, Humanoid and the Player.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, log, false);
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private float m_placePressedTime;
    private Skills m_skills;

    private void Awake() => m_skills = GetComponent<Skills>();

    public Skills GetSkills() => m_skills;
}
