// Stand-in for the game's ZNetView: ties a scene object to its ZDO, tells whether this peer owns it, and
// carries the object's named RPCs (handled in this process, sender = this peer's id).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Set by ZNetScene.CreateObject so the object it spawns takes over an existing ZDO.
    public static ZDO m_initZDO;

    public bool m_persistent = true;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new();

    public void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.m_persistent = m_persistent;
        }
        else
        {
            m_zdo = null;
        }
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // To the owner of the object; in this process that is the handler registered here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(IsValid() ? m_zdo.GetOwner() : Everybody, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            ZRoutedRpc.Deliver(f, ZNet.GetUID(), parameters);
        }
    }
}
