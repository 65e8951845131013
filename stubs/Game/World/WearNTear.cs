// Stand-in for the game's WearNTear (not the real game): a piece's health; Destroy (when health is
// gone, or a player knocks it down) removes the object and its ZDO through ZNetScene.
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public EffectList m_destroyedEffect = new EffectList();

    public ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    /// <summary>A player knocking the piece down (the hammer's remove).</summary>
    public void Remove()
    {
        Destroy();
    }

    private void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
