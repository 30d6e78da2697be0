/*
 * Lists, reads, sets or removes entries in the configuration store loaded from
 * AppPaths.ConfigPath, depending on the argument count and on a leading "--remove". The store is
 * saved only after a change.
 */
using System;
using System.Linq;
using Robo.Helpers;
using Robo.Models;

namespace Robo.Commands;

internal static class Settings
{
    public static void Handle(string[] args)
    {
        var store = Store.Load(AppPaths.ConfigPath);

        if (args.Length == 0)
        {
            if (store.Keys.Count() == 0)
            {
                Console.WriteLine("No settings configured.");
                return;
            }

            Console.WriteLine("Current settings:");
            foreach (var key in store.Keys.OrderBy(k => k))
                Console.WriteLine($"  {key}: {store.GetDisplayString(key)}");
            return;
        }

        // This check runs before the single-argument lookup, so "--remove" can never be read or
        // set as a setting name.
        if (args[0] == "--remove")
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: robo settings --remove <name>");
                // Exiting here keeps args[1] from being read when it is missing.
                Environment.Exit(1);
            }

            if (!store.ContainsKey(args[1]))
            {
                Console.Error.WriteLine($"Setting '{args[1]}' not found");
                Environment.Exit(1);
            }

            store.Remove(args[1]);
            store.Save(AppPaths.ConfigPath);
            Console.WriteLine($"Removed setting: {args[1]}");
            return;
        }

        if (args.Length == 1)
        {
            string? value = store.GetDisplayString(args[0]);
            if (value is null)
            {
                Console.Error.WriteLine($"Setting '{args[0]}' not found");
                Environment.Exit(1);
            }
            Console.WriteLine(value);
            return;
        }

        // Any arguments after the second are ignored. The confirmation echoes the raw text rather
        // than the value SmartParse produced.
        store.values[args[0]] = Store.SmartParse(args[1]);
        store.Save(AppPaths.ConfigPath);
        Console.WriteLine($"Set {args[0]} = {args[1]}");
    }
}
