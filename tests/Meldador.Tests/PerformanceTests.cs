/*
 * Checks the plugin's network and loading tuning by running the host loop with the performance
 * setting on and off. A fake peer and a hooked remote call capture the size of the object-data
 * batch sent, and a queue of object data counts how many scene objects appear in one frame. A
 * half-second frame measures the time-step cap, while the Steam networking table and the location
 * proxies show the send rate and how location spawns are spread. Each test restores the
 * singletons, hooks and setting it changed.
 */
using System.Collections.Generic;
using System.Linq;
using Meldador.Convenience;
using Steamworks;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    [Collection("Host")]
    public class PerformanceTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Performance_SendsBiggerZdoBatches_AndCapsTheCreateBurst(bool on)
        {
            // 600 objects a peer hasn't seen: more than one batch of 10 KB or 32 KB.
            var sent = new List<GameObject>();
            for (int i = 0; i < 600; i++) { var go = new GameObject("perf_sent"); go.AddComponent<ZNetView>(); sent.Add(go); }
            // 3000 objects near the player waiting for their scene object: a queue / 100 of 30 a frame.
            var prefab = new GameObject("perf_rock");
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            // The data carries the prefab's stable hash, which is how the scene finds perf_rock to
            // build each object.
            int hash = "perf_rock".GetStableHashCode();
            // Spread over a grid 50 wide in 1 m steps from the player, 60 rows deep.
            var queued = Enumerable.Range(0, 3000).Select(i => ZDOMan.instance.CreateNewZDO(Me.transform.position + new Vector3(i % 50, 0f, i / 50), hash)).ToList();
            var peer = new ZNetPeer { m_uid = 7301L };
            var batches = new List<int>();
            var remote = ZRoutedRpc.instance.m_remote;
            // Only ZDOData calls to the fake peer are recorded, so batches holds the size of each
            // batch that peer was sent.
            ZRoutedRpc.instance.m_remote = (target, method, args) => { if (target == peer.m_uid && method == "ZDOData") batches.Add(((ZPackage)args[0]).Size()); };
            ZNet.instance.m_peers.Add(peer);
            PlayerModule.PerfOn.Value = on;
            try
            {
                Host.Host.Step(1);
                // One frame sends exactly one batch, filled to the limit plus at most 100 bytes
                // over: 32768 with the setting on, 10240 with it off.
                Assert.InRange(batches.Single(), on ? 32768 : 10240, (on ? 32768 : 10240) + 100);
                // Of the 3000 queued, only that frame's burst gets a scene object: 25 with the
                // setting on, 30 with it off.
                Assert.Equal(on ? 25 : 30, queued.Count(z => ZNetScene.instance.FindInstance(z) != null));
            }
            finally
            {
                PlayerModule.PerfOn.Value = true;
                ZNet.instance.m_peers.Remove(peer);
                ZRoutedRpc.instance.m_remote = remote;
                // The rest of the queue gets its objects too, so destroying them takes their data along.
                int created = 0;
                // A limit of 10000 covers all 3000, so every FindInstance below returns an object.
                ZNetScene.instance.CreateObjectsSorted(new List<ZDO>(queued), 10000, ref created);
                ZNetScene.instance.m_prefabs.Remove(prefab);
                foreach (var z in queued) Object.DestroyImmediate(ZNetScene.instance.FindInstance(z).gameObject);
                foreach (var go in sent) Object.DestroyImmediate(go);
                Object.DestroyImmediate(prefab);
                // Farm's plant scan notices the prefab list's change of size.
                Host.Host.Step(1);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Performance_LeavingASession_CapsTheCatchUpAfterAHitch_HostingKeepsTheEngines(bool on)
        {
            var host = ZNet.instance;
            var zdos = ZDOMan.instance;
            // A client with the cap in force.
            host.m_isServer = false;
            // Setting the opposite value first makes the next assignment a real change, so its
            // handler applies it while m_isServer is false.
            PlayerModule.PerfOn.Value = !on;
            PlayerModule.PerfOn.Value = on;
            var session = new GameObject("perf_session");
            try
            {
                // Hosting a session: the server keeps the engine's cap, whatever the setting.
                session.AddComponent<ZNet>();
                // Under that cap a 0.5 s frame moves Time.time by only 0.3333 s.
                Assert.Equal(0.3333f, Hitch(), 3);
                // Back to the menu: the setting's cap again.
                Object.DestroyImmediate(session);
                // Once the session's ZNet is destroyed, both singletons are pointed back at the
                // host's.
                ZNet.instance = host;
                ZDOMan.instance = zdos;
                // As a client with the setting on, the same frame is cut to 0.1 s.
                Assert.Equal(on ? 0.1f : 0.3333f, Hitch(), 3);
            }
            finally
            {
                if (session != null) Object.DestroyImmediate(session);
                ZNet.instance = host;
                ZDOMan.instance = zdos;
                host.m_isServer = true;
                // Off then on again reruns the handler, now that the host is the server again.
                PlayerModule.PerfOn.Value = false;
                PlayerModule.PerfOn.Value = true;
            }
        }

        /// <summary>How far the world moves on during one half-second frame.</summary>
        private static float Hitch()
        {
            // Measures Time.time's step across one frame, which the engine limits to its maximum
            // delta time.
            float before = Time.time;
            Host.Host.Step(1, 0.5f);
            return Time.time - before;
        }

        [Fact]
        public void Performance_SteamSession_RaisesTheSendRate()
        {
            // Raised as the host's session started.
            SteamNetworkingUtils.m_global.TryGetValue(EGameNetworkingConfigurationValue_t.k_EConfigValue_SendRateMax, out int rate);
            Assert.Equal(1048576, rate);
            // Emptying the table and registering again with the setting off shows that nothing is
            // written in that case.
            SteamNetworkingUtils.m_global.Clear();
            PlayerModule.PerfOn.Value = false;
            try
            {
                ZSteamSocket.RegisterGlobalCallbacks();
                Assert.Empty(SteamNetworkingUtils.m_global);
            }
            finally
            {
                PlayerModule.PerfOn.Value = true;
                // Registering again with the setting on restores the raised rate for the tests
                // after this one.
                ZSteamSocket.RegisterGlobalCallbacks();
            }
        }

        [Fact]
        public void LocationSpread_TwoProxiesReady_SpawnOnePerFrame()
        {
            var prefab = new GameObject("perf_ruin");
            prefab.SetActive(false);
            ZoneSystem.instance.m_locations.Add(prefab);
            var proxies = Enumerable.Range(0, 2).Select(i =>
            {
                var go = new GameObject("perf_proxy");
                // Each proxy's data names perf_ruin by its stable hash, which ties it to the
                // location added above.
                go.AddComponent<ZNetView>().GetZDO().Set("location", "perf_ruin".GetStableHashCode());
                return go.AddComponent<LocationProxy>();
            }).ToList();
            try
            {
                Host.Host.Step(1);
                // Both proxies are ready in the same frame, yet only one gets its instance; the
                // second follows a frame later.
                Assert.Equal(1, proxies.Count(p => p.m_instance != null));
                Host.Host.Step(1);
                Assert.Equal(2, proxies.Count(p => p.m_instance != null));
            }
            finally
            {
                ZoneSystem.instance.m_locations.Remove(prefab);
                foreach (var p in proxies) Object.DestroyImmediate(p.gameObject);
                Object.DestroyImmediate(prefab);
            }
        }
    }
}
