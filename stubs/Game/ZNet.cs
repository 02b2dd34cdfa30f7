// Stand-in for the game (assembly_valheim): the network session's world clock and the zone
// system's global keys.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour {
    public static ZNet instance;

    // Stand-in: whether this peer is the server (the host sets it; singleplayer is a server).
    public bool m_standInServer = true;

    private double m_netTime;

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    private void Update() {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() {
        return m_standInServer;
    }

    public double GetTimeSeconds() {
        return m_netTime;
    }

    public void SetNetTime(double time) {
        m_netTime = time;
    }
}

public class ZoneSystem : MonoBehaviour {
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    public bool GetGlobalKey(string name) {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }

    public void SetGlobalKey(string name) {
        m_globalKeys.Add(name.ToLowerInvariant());
    }

    public void RemoveGlobalKey(string name) {
        m_globalKeys.Remove(name.ToLowerInvariant());
    }
}
