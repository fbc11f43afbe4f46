// Test helpers: boot the game as the example does, against the game-server stand-in in this process,
// and drive it through the stand-in's screen text and input.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Game.Contracts;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace EVTATRO.Tests
{
    // Every test that runs the engine's frame loop or a server on Harness.Url shares one collection:
    // the engine and the client's server address are process-wide.
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }

    public static class Harness
    {
        public static readonly string Url;
        private static readonly string Assets;

        static Harness()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            Assets = Path.Combine(Path.GetTempPath(), "evtatro-tests-" + port);
            Directory.CreateDirectory(Assets);
            File.WriteAllText(Path.Combine(Assets, "server-url.txt"), Url);
        }

        /// <summary>The game-server stand-in on <see cref="Url"/> with these NAME:PASSWORD accounts.</summary>
        public static WebApplication StartServer(params string[] accounts)
        {
            // A test whose constructor failed never reached Dispose: stop what it left running.
            if (_server != null) Stop(_server);
            var args = new[] { "--urls", Url }.Concat(accounts.SelectMany(a => new[] { "--account", a })).ToArray();
            var app = ServerApp.Build(args);
            app.StartAsync().GetAwaiter().GetResult();
            return _server = app;
        }

        private static WebApplication _server;

        /// <summary>The engine alone, its client pointed at <see cref="Url"/>.</summary>
        public static void StartEngine() => EngineHost.Start(Assets);

        /// <summary>Starts the engine and the game's own boot methods, as the example does.</summary>
        public static void Boot()
        {
            StartEngine();
            EngineHost.RunInitializeMethods(Assembly.Load("Game.Core"), Assembly.Load("EVTATRO.Client.Audio"),
                Assembly.Load("EVTATRO.Client.Net"), Assembly.Load("EVTATRO.Client.UI"));
        }

        /// <summary>Skips the opening (Escape to its title, then any key) and waits for the login form.</summary>
        public static void ToLogin()
        {
            See("ESC  -  SKIP");
            Assert.True(UiDriver.Key("Escape"));
            RunUntil(() => false, 1.5);
            Assert.True(UiDriver.Key("Return"));
            See("#btn-login");
        }

        /// <summary>
        /// Gives the account's first player a made character straight in the server's state (an
        /// Academy, Calm striker named after the account), skipping the five creation steps.
        /// </summary>
        public static CharacterDto GiveCharacter(WebApplication server, string username, string position = "ST")
        {
            var state = server.Services.GetRequiredService<State>();
            lock (state.Lock)
            {
                var account = state.FindAccount(username);
                return account.Players[0].Character = CharacterRoutes.Create(account, new CreateCharacterRequest
                {
                    name = "Player " + username, nickname = username, gender = "male", age = 22, nationality = "ENG",
                    heightCm = 180, weightKg = 75, preferredFoot = "right", position = position,
                    background = "Academy", personality = "Calm", playstyle = Seed.Position(position).playstyles[0].id,
                });
            }
        }

        /// <summary>From the login form: logs in, plays the first player and waits for the dashboard.</summary>
        public static void ToDashboard(string username, string password = "password123")
        {
            See("#btn-login");
            Set("login-identifier", username);
            Set("login-password", password);
            Click("btn-login");
            See("CHOOSE YOUR PLAYER");
            Click("PLAY");
            See("#nav-dashboard");
        }

        /// <summary>Opens a dashboard section by its nav button and waits until it shows alone: the
        /// section it leaves slides out for a moment and would still take clicks.</summary>
        public static void Open(string navButton, string section)
        {
            Click(navButton);
            if (!RunUntil(() => { var s = UiDriver.Screen(); return s.Contains("#section-" + section) && s.IndexOf("#section-") == s.LastIndexOf("#section-"); }, 5))
                Assert.Fail("section-" + section + " not shown alone:\n" + UiDriver.Screen());
        }

        /// <summary>Shuts the engine down and stops the server that runs on <see cref="Url"/>.</summary>
        public static void Stop(WebApplication server)
        {
            EngineHost.Shutdown();
            server = _server;
            _server = null;
            server?.StopAsync().GetAwaiter().GetResult();
            server?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>Runs frames until the condition holds; false after the timeout.</summary>
        public static bool RunUntil(Func<bool> done, double seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                EngineHost.Frame();
                if (done()) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>Waits until the screen text holds <paramref name="text"/>; fails with the screen otherwise.</summary>
        public static void See(string text, double seconds = 15)
        {
            if (!RunUntil(() => UiDriver.Screen().Contains(text), seconds))
                Assert.Fail("'" + text + "' not on screen:\n" + UiDriver.Screen());
        }

        public static void Click(string nameOrText)
        {
            if (!RunUntil(() => UiDriver.Click(nameOrText), 10))
                Assert.Fail("nothing to click named '" + nameOrText + "':\n" + UiDriver.Screen());
            // A dashboard section that is being left slides out for a moment and would still take clicks.
            RunUntil(() => { var s = UiDriver.Screen(); return s.IndexOf("#section-") == s.LastIndexOf("#section-"); }, 2);
        }

        public static void Set(string name, string value)
        {
            Assert.True(UiDriver.Set(name, value), "no field " + name);
        }
    }
}
