/*
 * Registers three cheat-flagged console commands that act on FavorEngine for the local player:
 * subtract favor, set favor, and return deities to dormancy. Each command checks for a local
 * player and parses its arguments before calling FavorEngine. It then refreshes the hub if the hub
 * is open, so the shown values update, and prints the result.
 */
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingLib.UI.Hub;

namespace VikingHomage.Core;

/// <summary>
/// Admin-only console commands for testing favor mechanics.
/// </summary>
public static class HomageCommands
{
    /// <summary>
    /// Guards Register so repeated calls do not add the same commands twice.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;
        CommandManager.Instance.AddConsoleCommand(new SpendCommand());
        CommandManager.Instance.AddConsoleCommand(new SetCommand());
        CommandManager.Instance.AddConsoleCommand(new ResetCommand());
    }

    private static void RefreshHubIfOpen()
    {
        if (VikingHubRegistry.IsOpen)
        {
            VikingHubRegistry.RefreshActiveTab();
        }
    }

    private sealed class SpendCommand : ConsoleCommand
    {
        public override string Name => "homage_spend";
        public override string Help => "Usage: homage_spend <god> <amount> - Subtracts favor from a deity (for testing Disfavor).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("No local player.");
                return;
            }

            // Amounts parse in the invariant culture, so "12.5" is accepted while "12,5" fails and
            // prints the usage text. God names are matched case-insensitively through
            // DeityDefinition.TryParse.
            if (args.Length < 2 ||
                !DeityDefinition.TryParse(args[0], out DeityId deity) ||
                !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
            {
                Console.instance?.Print(Help);
                return;
            }

            float remaining = FavorEngine.SpendFavor(player, deity, amount);
            RefreshHubIfOpen();
            // The cap and the disfavor state are read after the spend, so the printed line
            // reflects the saved result.
            Console.instance?.Print($"[VikingHomage] {deity} favor is now {remaining:F1} / {FavorEngine.GetFavorCap(player):F0} (Disfavored: {FavorEngine.IsDisfavored(player, deity)}).");
        }
    }

    private sealed class SetCommand : ConsoleCommand
    {
        public override string Name => "homage_set";
        public override string Help => "Usage: homage_set <god> <amount> - Awakens a deity and sets its favor directly.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("No local player.");
                return;
            }

            if (args.Length < 2 ||
                !DeityDefinition.TryParse(args[0], out DeityId deity) ||
                !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
            {
                Console.instance?.Print(Help);
                return;
            }

            // SetFavor always awakens the deity and clamps to the current cap, so the printed
            // value can be lower than the one typed.
            float favor = FavorEngine.SetFavor(player, deity, amount);
            RefreshHubIfOpen();
            Console.instance?.Print($"[VikingHomage] {deity} awakened and set to {favor:F1} / {FavorEngine.GetFavorCap(player):F0}.");
        }
    }

    private sealed class ResetCommand : ConsoleCommand
    {
        public override string Name => "homage_reset";
        public override string Help => "Usage: homage_reset [god] - Resets one or all deities back to Dormant (0 favor).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("No local player.");
                return;
            }

            // With an argument only that deity resets; an unknown name prints the usage text and
            // resets nothing.
            if (args.Length >= 1)
            {
                if (!DeityDefinition.TryParse(args[0], out DeityId deity))
                {
                    Console.instance?.Print(Help);
                    return;
                }

                FavorEngine.ResetDeity(player, deity);
                RefreshHubIfOpen();
                Console.instance?.Print($"[VikingHomage] {deity} reset to Dormant.");
                return;
            }

            // With no argument every deity in the catalog resets, then the hub refreshes once.
            for (int i = 0; i < DeityDefinition.All.Length; i++)
            {
                FavorEngine.ResetDeity(player, DeityDefinition.All[i].Id);
            }

            RefreshHubIfOpen();
            Console.instance?.Print("[VikingHomage] All 5 deities reset to Dormant.");
        }
    }
}
