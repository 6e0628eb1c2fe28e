/*
 * Runs against a host that has already loaded every plug-in, and checks several things: load order
 * and log lines, the config file's sections, reloading after outside edits, syncing config with a
 * server over routed RPC, per-character custom data and the performance log. The tests share the
 * static config entries and the ZNet.instance and ZRoutedRpc.instance singletons, so any test that
 * changes them sets them back before it ends. Otherwise a later test would start as a client or
 * with a changed multiplier. Time passes only through Host.Host.Wait and Step. HostFixture.Mark
 * and Since cut the captured log so each test sees only what its own steps printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using Xunit;
using SkillPlugin = Meldador.Skill.Plugin;

namespace Meldador.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, which these tests need because
    /// they change the same static entries and singletons.
    /// </summary>
    [Collection("Host")]
    public class CoreTests
    {
        [Fact]
        public void Load_RootFirst_EveryModuleReportsLoaded_NoPatchFailure()
        {
            var names = Host.Host.Plugins.Select(p => p.GetType().FullName).ToList();
            // The root plug-in must be the first one loaded, ahead of every module such as the
            // skill plug-in.
            Assert.Equal("Meldador.Root", names[0]);
            Assert.Contains("Meldador.Skill.Plugin", names);
            string output = HostFixture.Output;
            // The root's line naming the config file must be logged before the skill module
            // reports itself loaded.
            Assert.True(output.IndexOf("Meldador 1.20.512 — 설정 파일: MiteRia.Meldador.cfg") < output.IndexOf("Meldador 경험치 1.3.2 로드 완료"));
            Assert.DoesNotContain("패치 실패", output);
        }

        [Fact]
        public void ConfigFile_CanonicalSections_SavedOnFirstTick_OrphansPrunedOnceEveryModuleLoads()
        {
            string text = File.ReadAllText(HostFixture.CfgPath);
            Assert.Contains("[03-1 경험치 · 기본]", text);
            Assert.Contains("전체 배율 = ", text);
            // Reads each loaded plug-in's BepInPlugin attribute and requires every GUID in
            // Root.ModuleGuids to be among them. The orphan check below is only meaningful once
            // every module has loaded.
            bool everyModule = Root.ModuleGuids.All(g => Host.Host.Plugins.Any(p => ((BepInEx.BepInPlugin)Attribute.GetCustomAttribute(p.GetType(), typeof(BepInEx.BepInPlugin))).GUID == g));
            Assert.True(everyModule);
            Assert.DoesNotContain("옛 키 = 1", text);
        }

        [Fact]
        public void OutsideEdit_IsReadBack_OwnSavesAreNot()
        {
            // Global is set to 1 and saved first, so the file holds "전체 배율 = 1", the exact text
            // the Replace further down must find.
            SkillPlugin.Global.Value = 1f;
            Host.Host.Wait(2f);
            int mark = HostFixture.Mark;
            // The plug-in's own save raises a file event that must not become a reload.
            SkillPlugin.BaseLevel.Value = 21f;
            // StepReal is used here instead of Wait, because the watcher's events only arrive
            // while real time passes.
            StepReal(1f);
            Assert.DoesNotContain("설정 파일을 다시 읽었습니다", HostFixture.Since(mark));

            Host.Host.Wait(1f);
            bool changed = false;
            SkillPlugin.Global.SettingChanged += (s, e) => changed = true;
            File.WriteAllText(HostFixture.CfgPath, File.ReadAllText(HostFixture.CfgPath).Replace("전체 배율 = 1", "전체 배율 = 3"));
            StepReal(1f);
            Assert.True(changed);
            Assert.Equal(3f, SkillPlugin.Global.Value);
            // Rules.Global must also read 3, so a reload reaches the values the module works with
            // and not just the config entry.
            Assert.Equal(3f, SkillPlugin.Rules.Global);
            Assert.Contains("설정 파일을 다시 읽었습니다", HostFixture.Since(mark));
            // Puts back the values the other tests expect: Global 1 and BaseLevel 20.
            SkillPlugin.Global.Value = 1f;
            SkillPlugin.BaseLevel.Value = 20f;
        }

        // Frames with real time between them, so the file watcher's events arrive.
        private static void StepReal(float seconds)
        {
            // Steps one frame per FrameTime of simulated time, sleeping 5 ms before each. For
            // example, if FrameTime were 0.02, StepReal(1f) would take 50 steps and about 250 ms
            // of real time.
            for (float t = 0; t < seconds; t += Host.Host.FrameTime)
            {
                Thread.Sleep(5);
                Host.Host.Step(1);
            }
        }

        private static ZPackage ServerData(string version, bool force, params (ConfigEntryBase e, string v)[] values)
        {
            var pkg = new ZPackage();
            pkg.Write(2);
            pkg.Write(version);
            pkg.Write(force);
            pkg.Write(values.Length);
            foreach (var (e, v) in values)
            {
                pkg.Write(e.Definition.Section + "\u0001" + e.Definition.Key);
                pkg.Write(v);
            }
            return pkg;
        }

        [Fact]
        public void ServerSync_ClientFollowsServer_KeepsLocalEditsUnder_RestoresOnDisconnect()
        {
            const long server = 77L;
            SkillPlugin.Global.Value = 1f;
            int mark = HostFixture.Mark;
            // With m_isServer false the plug-in acts as a client and asks the server peer (77) for
            // its values.
            ZNet.instance.m_isServer = false;
            var rpc = new ZRoutedRpc { m_serverPeerID = server };
            // The test plays the server: it answers the client's request with its values.
            rpc.m_remote = (target, method, args) =>
            {
                // Only a request addressed to peer 77 gets an answer: version "0.9", force on, and
                // Global set to 4.
                if (target == server && method == "MiteRia.Meldador.ConfigReq")
                    rpc.Deliver(server, "MiteRia.Meldador.ConfigData", ServerData("0.9", true, (SkillPlugin.Global, "4")));
            };
            ZRoutedRpc.instance = rpc;
            try
            {
                Host.Host.Wait(2.5f);
                Assert.Equal(4f, SkillPlugin.Global.Value);
                // A version mismatch is logged, yet the forced values are still applied.
                Assert.Contains("서버의 Meldador 버전(0.9)과 내 버전(1.20.512)이 다릅니다", HostFixture.Since(mark));
                // The server's 4 never reaches the file; the file keeps the local 1.
                Assert.Contains("전체 배율 = 1", File.ReadAllText(HostFixture.CfgPath));

                // A local edit is laid under the server value and kept for later.
                SkillPlugin.Global.Value = 6f;
                Host.Host.Step(2);
                Assert.Equal(4f, SkillPlugin.Global.Value);

                // With ZRoutedRpc.instance cleared, the server value is dropped and the kept local
                // edit of 6 comes back.
                ZRoutedRpc.instance = null;
                Host.Host.Step(2);
                Assert.Equal(6f, SkillPlugin.Global.Value);
            }
            finally
            {
                // Restores the server role and a fresh RPC instance, so later tests are not run as
                // a client.
                ZNet.instance.m_isServer = true;
                ZRoutedRpc.instance = new ZRoutedRpc();
                Host.Host.Step(2);
                SkillPlugin.Global.Value = 1f;
            }
        }

        [Fact]
        public void ServerSync_ForceOff_ClientKeepsItsOwnValues()
        {
            const long server = 78L;
            SkillPlugin.Global.Value = 1f;
            ZNet.instance.m_isServer = false;
            var rpc = new ZRoutedRpc { m_serverPeerID = server };
            rpc.m_remote = (target, method, args) =>
            {
                // This handler answers any target. The answer carries the client's own version
                // with force off, so Global must stay at 1.
                if (method == "MiteRia.Meldador.ConfigReq")
                    rpc.Deliver(server, "MiteRia.Meldador.ConfigData", ServerData("1.20.512", false, (SkillPlugin.Global, "4")));
            };
            ZRoutedRpc.instance = rpc;
            try
            {
                Host.Host.Wait(2.5f);
                Assert.Equal(1f, SkillPlugin.Global.Value);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZRoutedRpc.instance = new ZRoutedRpc();
                Host.Host.Step(2);
            }
        }

        [Fact]
        public void ServerSync_ServerAnswersRequestWithItsValues()
        {
            var rpc = new ZRoutedRpc();
            ZPackage answer = null;
            // Captures the ConfigData the plug-in sends back to peer 55.
            rpc.m_remote = (target, method, args) => { if (target == 55L && method == "MiteRia.Meldador.ConfigData") answer = (ZPackage)args[0]; };
            ZRoutedRpc.instance = rpc;
            Host.Host.Step(2);
            var req = new ZPackage();
            req.Write(2);
            req.Write("1.20.512");
            rpc.Deliver(55L, "MiteRia.Meldador.ConfigReq", req);

            Assert.NotNull(answer);
            Assert.Equal(2, answer.ReadInt());
            Assert.Equal("1.20.512", answer.ReadString());
            // The server sends force on.
            Assert.True(answer.ReadBool());
            int n = answer.ReadInt();
            // C# evaluates tuple elements left to right, so each pair reads the key before the
            // value.
            var values = Enumerable.Range(0, n).Select(_ => (answer.ReadString(), answer.ReadString())).ToList();
            Assert.Contains(("03-1 경험치 · 기본\u0001전체 배율", SkillPlugin.Global.GetSerializedValue()), values);
        }

        [Fact]
        public void CharStore_KeepsPrefixedValuesInCustomData()
        {
            CharStore.Set("buffs", "a;b");
            // The value is kept in the local player's m_customData under the "Meldador." prefix.
            Assert.Equal("a;b", Player.m_localPlayer.m_customData["Meldador.buffs"]);
            Assert.Equal("a;b", CharStore.Get("buffs"));
            // Setting an empty string removes the key instead of storing "".
            CharStore.Set("buffs", "");
            Assert.False(Player.m_localPlayer.m_customData.ContainsKey("Meldador.buffs"));
            Assert.Equal("1001", CharStore.CharId());
        }

        [Fact]
        public void PerfLog_WhenOn_LogsFrameAndPhysicsTimes()
        {
            int mark = HostFixture.Mark;
            PerfLog.Enabled.Value = true;
            Host.Host.Wait(1.2f);
            PerfLog.Enabled.Value = false;
            string log = HostFixture.Since(mark);
            Assert.Contains("성능: 프레임", log);
            // The count must be at least 1 and have no leading zero, so at least one physics step
            // was logged during the 1.2 seconds.
            Assert.Matches("물리 스텝 [1-9][0-9]*개", log);
        }
    }
}
