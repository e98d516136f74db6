using System;
using System.IO;
using Aerostat;
using Xunit;

// The game's statics (scene, library, bodies) are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches the example's craft: the envelope part (envelope, lift cell, ballonet), the controller
/// part and the tank part.
/// </summary>
static class Craft
{
    public static string NewSavePath()
    {
        return Path.Combine(Path.GetTempPath(), "aerostat-" + Guid.NewGuid() + ".cfg");
    }

    public static Game Load(GameScenes scene)
    {
        Game game = new Game(NewSavePath());
        game.Load(scene);
        return game;
    }

    public static ModuleAerostat Envelope(this Game game)
    {
        return (ModuleAerostat)game.parts[0].Modules[0];
    }

    public static ModuleGasCell Cell(this Game game, int index)
    {
        return (ModuleGasCell)game.parts[0].Modules[1 + index];
    }

    public static ModuleAerostatControler Controller(this Game game)
    {
        return (ModuleAerostatControler)game.parts[1].Modules[0];
    }

    public static PartResource Store(this Game game, int part, string name)
    {
        return game.parts[part].Resources.list.Find(r => r.resourceName == name);
    }

    /// <summary>
    /// A menu value as a number.
    /// </summary>
    public static double Value(this PartModule module, string field)
    {
        return Convert.ToDouble(module.Fields[field].GetValue());
    }

    /// <summary>
    /// Puts as much gas in the cell as fills that volume at ground level, and makes it the target.
    /// </summary>
    public static void Fill(this Game game, int cell, double volumeAtGround)
    {
        ModuleGasCell c = game.Cell(cell);
        double moles = ModuleGasCell.calcMoles(101325, volumeAtGround, 288.15);
        game.Store(0, ModuleGasCell.resourceInfo[c.gasIndex].name).amount = moles / ModuleGasCell.MOLES_PER_M3;
        c.targetMoles = (float)moles;
    }

    /// <summary>
    /// Moles a cell's pump moves in one tick at its Fill Rate on the ground.
    /// </summary>
    public static double TickFill = ModuleGasCell.calcMoles(101325, 20, 288.15) * 0.02;
}

/// <summary>
/// Reaches the gas cell's own protected members: its gas data loading and its random source.
/// </summary>
class GasCellProbe : ModuleGasCell
{
    public static void Load(int gas)
    {
        LoadGasInfo(gas);
    }

    public static void Seed(int seed)
    {
        rand = new System.Random(seed);
    }
}
