/*
 * Drives single gas cells through filling from the tank, drawing air from the intake, running
 * short of charge, venting and rupturing, and cycling their gas. Craft.TickFill is the moles a
 * pump moves in one tick, so expected amounts are written as multiples of it. A number after a
 * button name aims the click at that module of the envelope part, so 2 is the ballonet, Cell(1).
 */
using Aerostat;
using Xunit;

public class GasCellTests
{
    [Fact]
    public void LiftCellFillsAtItsFillRateFromTheTankAndPaysCharge()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        // With the step raised to 10000, the target is far above what 10 ticks can move, so the
        // fill rate alone limits the amount.
        game.Click("StepUp");
        game.Click("Up");
        game.Run(10);
        Assert.Equal(10 * Craft.TickFill, game.Cell(0).Value("gasMoles"), 1);
        // The tank's store is in m³, so it drops by the moles moved × M3_PER_MOLE.
        Assert.Equal(3000 - 10 * Craft.TickFill * ModuleGasCell.M3_PER_MOLE, game.Store(2, "Hydrogen").amount, 3);
        // Charge starts at 50, and each tick's TickFill moles cost TickFill × 0.01 × 0.02 of it.
        Assert.Equal(50 - 10 * Craft.TickFill * 0.01 * 0.02, game.Store(2, "ElectricCharge").amount, 5);
    }

    [Fact]
    public void BallonetTakesAirFromTheControllersIntake()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        game.Click("IncBallonet", 2);
        game.Run(2);   // the intake holds air from the controller's first tick on
        // Two ticks give only one tick's worth of air.
        Assert.Equal(Craft.TickFill, game.Cell(1).Value("gasMoles"), 1);
    }

    [Fact]
    public void ShortOfChargeMovesLessAndWithoutNone()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        game.Click("StepUp");
        game.Click("Up");
        // This is half the charge one tick's fill needs.
        game.Store(2, "ElectricCharge").amount = Craft.TickFill * 0.01 * 0.02 / 2;
        game.Run(1);
        Assert.Equal(Craft.TickFill / 2, game.Cell(0).gasMoles, 1);
        game.Run(1);
        // With the charge used up, the second tick moves nothing more.
        Assert.Equal(Craft.TickFill / 2, game.Cell(0).gasMoles, 1);
    }

    [Fact]
    public void AboveReliefACellVentsAndStopsFillingAndNearItTheTargetIsCapped()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        ModuleGasCell cell = game.Cell(0);
        // 2100 m³ overfills the 2000 m³ cell, and the huge target keeps the pump asking for more.
        game.Fill(0, 2100);
        cell.targetMoles = 100000;
        game.Run(2);   // the envelope sees the gas from the second tick on
        float over = cell.pressureDifferential;
        Assert.True(over > 0 && !cell.venting && cell.targetMoles == 100000);

        // The relief pressure is set so that the current differential is 95% of it. The cell does
        // not vent, but the target is capped at the moles already held.
        cell.ERVPressure = over / ModuleGasCell.ATM_TO_PA / 0.95f;
        game.Run(1);
        Assert.False(cell.venting);
        Assert.Equal(cell.gasMoles, cell.targetMoles, 1);

        // At 0.01 atm the cell is far above relief: it vents, lowers its target and takes nothing
        // from the tank.
        cell.ERVPressure = 0.01f;
        cell.targetMoles = 100000;
        double tank = game.Store(2, "Hydrogen").amount;
        float moles = cell.gasMoles;
        game.Run(1);
        Assert.True(cell.venting);
        Assert.True(cell.gasMoles < moles);
        Assert.True(cell.targetMoles <= moles);
        Assert.Equal(tank, game.Store(2, "Hydrogen").amount);
    }

    [Fact]
    public void AboveMaxPressureACellRupturesAndThenLeaks()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        ModuleGasCell cell = game.Cell(0);
        // The relief pressure is set high so the cell does not vent, and 20000 m³ in a 2000 m³
        // cell drives it past its maximum. Seeding the random source makes the moment of rupture
        // repeatable within 100 ticks.
        cell.ERVPressure = 100;
        game.Fill(0, 20000);
        GasCellProbe.Seed(1);
        for (int i = 0; i < 100 && cell.gasLeak <= ModuleGasCell.NOT_A_LEAK; i++)
            game.Run(1);
        Assert.True(cell.gasLeak > ModuleGasCell.NOT_A_LEAK);
        Assert.Equal(ModuleGasCell.DISABLE_TARGET_FILL, cell.targetMoles);

        double amount = game.Store(0, "Hydrogen").amount;
        float leak = cell.gasLeak;
        game.Run(1);
        // After the rupture, one tick removes more than the gasLeak value from the store.
        Assert.True(game.Store(0, "Hydrogen").amount < amount - leak);
    }

    [Fact]
    public void LiftGasCyclesTheGasesAndSwapsTheStore()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        // Each press replaces the cell's store: hydrogen becomes helium, then vacuum with no
        // store, then air, which adds a second IntakeAtm store, then hydrogen again.
        Assert.Equal("pressed Lift Gas (now Lift Gas: Helium)", game.Click("changeGas"));
        Assert.Equal(new[] { "IntakeAtm", "Helium" }, game.parts[0].Resources.list.ConvertAll(r => r.resourceName));
        Assert.Equal(2000, game.Store(0, "Helium").maxAmount);
        // Helium gives the part no explosion potential, while hydrogen gives it 0.1.
        Assert.Equal(0, game.parts[0].explosionPotential);

        game.Click("changeGas");
        Assert.Equal(new[] { "IntakeAtm" }, game.parts[0].Resources.list.ConvertAll(r => r.resourceName));
        game.Click("changeGas");
        Assert.Equal("Lift Gas: IntakeAtm", game.Cell(0).Events["changeGas"].guiName);
        Assert.Equal(2, game.parts[0].Resources.list.FindAll(r => r.resourceName == "IntakeAtm").Count);
        game.Click("changeGas");
        Assert.Equal(2000, game.Store(0, "Hydrogen").maxAmount);
        Assert.Equal(0.1f, game.parts[0].explosionPotential);
    }

    [Fact]
    public void LiftButtonsHideForAirAndBallonetButtonsForVacuum()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        ModuleGasCell cell = game.Cell(1);
        game.Click("changeGas", 2);   // air to hydrogen
        game.Click("changeGas", 2);   // helium
        game.Click("changeGas", 2);   // vacuum
        // With vacuum the ballonet shows lift buttons and hides its ballonet buttons, and with air
        // the reverse.
        Assert.True(cell.Events["IncLift"].guiActive && cell.Events["DecLift"].guiActive);
        Assert.False(cell.Events["IncBallonet"].guiActive || cell.Events["DecBallonet"].active);
        game.Click("changeGas", 2);   // air
        Assert.False(cell.Events["IncLift"].guiActive || cell.Events["DecLift"].active);
        Assert.True(cell.Events["IncBallonet"].guiActive && cell.Events["DecBallonet"].guiActive);

        game.Click("IncBallonet", 2);
        game.Click("IncBallonet", 2);
        game.Click("DecBallonet", 2);
        // Two increases and one decrease leave 1000, so each press moves 1000 moles; further
        // decreases stop at 0.
        Assert.Equal(1000, cell.targetMoles);
        game.Click("DecBallonet", 2);
        game.Click("DecBallonet", 2);
        Assert.Equal(0, cell.targetMoles);
        Assert.Equal("no shown button IncLift 2", game.Click("IncLift", 2));
    }
}
