// Plain stand-in for the game server: starts it with the accounts given as --account NAME:PASSWORD.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var app = ServerApp.Build(args);
            foreach (var a in app.Services.GetRequiredService<State>().Accounts)
                Console.WriteLine("Account " + a.Username + " (" + a.Email + ")  recovery code " + a.RecoveryCode);
            app.Run();
        }
    }
}
