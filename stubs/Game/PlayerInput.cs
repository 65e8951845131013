// Stand-in for the game's PlayerController (not the real game): each frame it asks TakeInput whether
// keyboard and mouse go to its character, and keeps the answer and a count for jobs to read back.
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    /// <summary>What the last frame's TakeInput answered.</summary>
    public bool m_inputTaken;
    /// <summary>How many frames' input reached the character.</summary>
    public int m_inputFrames;

    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        m_inputTaken = TakeInput();
        if (m_inputTaken) m_inputFrames++;
    }

    /// <summary>Input goes only to the local player's own controller (patched by plug-ins).</summary>
    private bool TakeInput()
    {
        return m_character != null && m_character == Player.m_localPlayer;
    }
}
