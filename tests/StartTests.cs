/*
 * Checks what the modules set up when the craft is loaded in the editor or in flight. This covers
 * the cells' stores taken from the resource library, the lift multiplier read from the save and
 * written back, and the messages the cells log. The lift multiplier is static, so a test that
 * changes it loads a save with 1 again before it finishes.
 */
using System;
using System.IO;
using Aerostat;
using Xunit;

public class StartTests
{
    [Fact]
    public void EveryModuleStartsInTheEditorAndInFlight()
    {
        Game editor = Craft.Load(GameScenes.EDITOR);
        // Both scenes find the same two cells, and the editor's body button starts on Kerbin.
        Assert.Equal(2, editor.Envelope().gasCells.Count);
        Assert.Equal("Body(Kerbin)", editor.Controller().Events["toggleBody"].guiName);

        Game flight = Craft.Load(GameScenes.FLIGHT);
        Assert.Equal(2, flight.Envelope().gasCells.Count);
        // The controller part carries an intake store of 4.
        Assert.Equal(4, flight.Store(1, "IntakeAtm").maxAmount);
        Assert.Equal(2000, flight.Controller().Value("totalVolume"));
    }

    [Fact]
    public void LiftMultiplierComesFromTheSaveAndGoesBack()
    {
        string path = Craft.NewSavePath();
        try
        {
            File.WriteAllText(path, "liftMultiplier = 2\n");
            Game game = new Game(path);
            game.Load(GameScenes.EDITOR);
            game.Run(1);
            Assert.Equal(2, ModuleGasCell.liftMultiplier);
            double rho = FlightGlobals.Bodies[1].atmDensityASL - ModuleGasCell.resourceInfo[ModuleGasCell.HYDROGEN].KgPerM3;
            // Worked case: the editor lift from the first test doubled, 2000 × density difference
            // × 0.001 × 2.
            Assert.Equal(2000 * rho * 0.001 * 2, game.Controller().Value("totalLift"), 3);

            File.Delete(path);
            game.Save();
            // The file is deleted first, so its content can only come from Save.
            Assert.Equal("liftMultiplier = 2", File.ReadAllText(path).Trim());
        }
        finally
        {
            File.WriteAllText(path, "liftMultiplier = 1\n");
            // Loading a save with 1 puts the static multiplier back, so later tests see their
            // usual lift.
            new Game(path).Load(GameScenes.EDITOR);
            File.Delete(path);
        }
    }

    [Fact]
    public void EachCellGetsAnEmptyStoreOfItsGasFromTheLibrary()
    {
        Game game = Craft.Load(GameScenes.EDITOR);
        Assert.Equal(new[] { "Hydrogen", "IntakeAtm" }, game.parts[0].Resources.list.ConvertAll(r => r.resourceName));
        Assert.Equal(0, game.Store(0, "Hydrogen").amount);
        Assert.Equal(2000, game.Store(0, "Hydrogen").maxAmount);
        Assert.Equal(500, game.Store(0, "IntakeAtm").maxAmount);
        // Moles per m³ relate the two figures: kg per mole = kg per m³ / MOLES_PER_M3.
        Assert.Equal(0.08988 / ModuleGasCell.MOLES_PER_M3, ModuleGasCell.resourceInfo[ModuleGasCell.HYDROGEN].KgPerMole, 6);
    }

    [Fact]
    public void AGasTheLibraryLacksKeepsItsBuiltInValuesAndIsLogged()
    {
        Craft.Load(GameScenes.EDITOR);
        PartResourceLibrary library = PartResourceLibrary.Instance;
        ModuleGasCell.ResourceInfo before = ModuleGasCell.resourceInfo[ModuleGasCell.HELIUM];
        TextWriter log = Console.Error;
        StringWriter captured = new StringWriter();
        try
        {
            // An empty library makes the helium lookup fail.
            PartResourceLibrary.Instance = new PartResourceLibrary();
            Console.SetError(captured);
            GasCellProbe.Load(ModuleGasCell.HELIUM);
        }
        finally
        {
            Console.SetError(log);
            PartResourceLibrary.Instance = library;
        }
        // The failed lookup leaves the built-in helium entry unchanged and writes one line to
        // standard error.
        Assert.Equal(before, ModuleGasCell.resourceInfo[ModuleGasCell.HELIUM]);
        Assert.Equal("[GasCell] Helium not found", captured.ToString().Trim());
    }

    [Fact]
    public void CellMessagesReachTheGameLogUnchanged()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        game.Click("changeGas");
        game.Click("changeGas");   // hydrogen, helium, then vacuum: no store
        TextWriter log = Console.Error;
        StringWriter captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            game.Run(1);
        }
        finally
        {
            Console.SetError(log);
        }
        // A cell with no store logs this message on its own line once it runs a tick.
        Assert.Contains("[GasCell] FixedUpdate cellResource == null" + Environment.NewLine, captured.ToString());
    }
}
