using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;
using static EVTATRO.Tests.Harness;
namespace EVTATRO.Tests
{
    [Collection("Engine")]
    public class MatchDebugTmp : IDisposable
    {
        private readonly Microsoft.AspNetCore.Builder.WebApplication _server = StartServer("demo:password123");
        private readonly ITestOutputHelper _o;
        public MatchDebugTmp(ITestOutputHelper o) { _o = o; GiveCharacter(_server, "demo"); Boot(); ToLogin(); ToDashboard("demo"); }
        public void Dispose() => Stop(_server);
        [Fact]
        public void Dbg()
        {
            var st = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<GameServer.State>(_server.Services);
            lock (st.Lock)
            {
                var now = DateTime.UtcNow;
                st.WorldCupOrigin = now.AddMinutes(-15);
                st.WcCurrentEdition(now).Nominees["ENG"] = new List<string> { st.FindAccount("demo").Id };
                st.WorldCupOrigin = now.AddMinutes(-20).AddSeconds(-10);
            }
            Application.logMessageReceived += (m, st2, t) => _o.WriteLine("LOG " + t + " " + m + st2);
            Click("nav-worldcup");
            Click("MATCHES");
            Click("England");
            See("ENGLAND");
            Click("TEAM STATS");
            See("POSSESSION");
            var panel = UiHost.Panels.First();
            var el = panel.visualTree.Query<Label>().ToList().Where(e => e.text == "ENGLAND").ToList();
            foreach (var e in el) { var p = ""; for (VisualElement x = e; x != null; x = x.parent) p = x.GetType().Name + "#" + x.name + "(" + x.resolvedStyle.display + "," + x.pickingMode + ")/" + p; _o.WriteLine(p); }
            Click("ENGLAND");
            for (int k = 0; k < 100; k++) { EngineHost.Frame(); System.Threading.Thread.Sleep(16); var sc = UiDriver.Screen(); if (k % 10 == 0 || sc.Contains("#section-team")) _o.WriteLine(k + " " + sc.Contains("#section-team") + " " + string.Join("|", sc.Split('\n').Where(l => l.Contains("toast") || l.Contains("#section-")))); }
        }
    }
}
