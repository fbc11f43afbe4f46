// Plain stand-in for the game server: builds the web app, its JSON and its routes.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    public static class ServerApp
    {
        // Beta access codes issued by tests; true once a registration used it.
        private static readonly Dictionary<string, bool> _accessCodes = new Dictionary<string, bool>();

        /// <summary>
        /// Args: ASP.NET's own (e.g. --urls; default http://localhost:5000) and any number of
        /// --account NAME:PASSWORD, each made an account with NAME@example.com as its email.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var rest = new List<string>();
            var accounts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--account" && i + 1 < args.Length) accounts.Add(args[++i]);
                else rest.Add(args[i]);
            }

            var builder = WebApplication.CreateBuilder(rest.ToArray());
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5000");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => ConfigureJson(o.SerializerOptions));

            var state = new State();
            foreach (var a in accounts)
            {
                int colon = a.IndexOf(':');
                if (colon <= 0) throw new ArgumentException("--account takes NAME:PASSWORD, got '" + a + "'.");
                var name = a.Substring(0, colon);
                state.AddAccount(name, name.ToLowerInvariant() + "@example.com", a.Substring(colon + 1));
            }
            builder.Services.AddSingleton(state);

            var app = builder.Build();
            AuthRoutes.Map(app);
            GameDataRoutes.Map(app);
            PlayerRoutes.Map(app);
            CharacterRoutes.Map(app);
            SupportRoutes.Map(app);
            SocialRoutes.Map(app);
            TeamRoutes.Map(app);
            SeasonRoutes.Map(app);
            ArenaRoutes.Map(app);
            TrainingRoutes.Map(app);
            MatchRoutes.Map(app);
            WorldCupRoutes.Map(app);
            return app;
        }

        /// <summary>Makes a beta access code valid for one registration (tests only).</summary>
        public static void IssueAccessCode(string code)
        {
            lock (_accessCodes) _accessCodes[code.Trim().ToUpperInvariant()] = false;
        }

        /// <summary>Uses up an access code: null when it was valid, else the error code.</summary>
        internal static string TakeAccessCode(string code)
        {
            var key = (code ?? "").Trim().ToUpperInvariant();
            lock (_accessCodes)
            {
                if (!_accessCodes.TryGetValue(key, out var used)) return "invalid_access_code";
                if (used) return "access_code_used";
                _accessCodes[key] = true;
                return null;
            }
        }

        /// <summary>The DTOs' public fields under their declared names.</summary>
        private static void ConfigureJson(JsonSerializerOptions o)
        {
            o.IncludeFields = true;
            o.PropertyNamingPolicy = null;
            o.TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { WriteEmptyForNull } };
        }

        // A DTO field left null goes out as "" / [] / {}, which is how the client's JsonUtility
        // writes and reads them.
        private static void WriteEmptyForNull(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object || info.Type.Namespace != "Game.Contracts") return;
            foreach (var p in info.Properties)
            {
                var type = p.PropertyType;
                var get = p.Get;
                Func<object> empty = null;
                if (type == typeof(string)) empty = () => "";
                else if (type.IsArray) empty = () => Array.CreateInstance(type.GetElementType(), 0);
                else if (type.IsClass && type.Namespace == "Game.Contracts") empty = () => Activator.CreateInstance(type);
                if (get != null && empty != null) p.Get = o => get(o) ?? empty();
            }
        }
    }
}
