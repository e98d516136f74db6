/*
 * Checks the envelope module's buttons and how the envelope and its two cells share volume,
 * pressure and lift once gas is in them.
 */
using Aerostat;
using Xunit;

public class EnvelopeTests
{
    [Fact]
    public void CellStepAndLiftButtons()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        Assert.Equal("pressed Cell (now Ballonet)", game.Click("CellIndexEvent"));
        Assert.Equal("pressed Ballonet (now Lift Cell)", game.Click("CellIndexEvent"));
        // After this third press, Up and Down act on the ballonet, Cell(1).
        game.Click("CellIndexEvent");
        Assert.Equal("pressed Step+ (now Step+ (10000))", game.Click("StepUp"));
        game.Click("StepDown");
        // StepUp raises the step tenfold, to 10000, and StepDown brings it back to 1000.
        Assert.Equal("Step+ (1000)", game.Envelope().Events["StepUp"].guiName);

        game.Click("Up");
        game.Click("Up");
        Assert.Equal(2000, game.Cell(1).targetMoles);
        Assert.Equal(0, game.Cell(0).targetMoles);
        game.Click("Down");
        // Three steps of 1000 down from 2000 stop at 0 rather than going negative.
        game.Click("Down");
        game.Click("Down");
        Assert.Equal(0, game.Cell(1).targetMoles);
    }

    [Fact]
    public void EnoughLiftGasRaisesTheCraftAndTooLittleLeavesItDown()
    {
        Game little = Craft.Load(GameScenes.FLIGHT);
        little.Fill(0, 500);
        little.Run(300);
        double weight = little.vessel.GetTotalMass() * 9.81;
        Assert.InRange(little.Envelope().lift, weight / 2, weight);
        Assert.Equal(0, little.vessel.altitude);

        Game enough = Craft.Load(GameScenes.FLIGHT);
        enough.Fill(0, 1200);
        enough.Run(300);
        Assert.True(enough.Envelope().lift > enough.vessel.GetTotalMass() * 9.81);
        Assert.True(enough.vessel.altitude > 0 && enough.vessel.verticalSpeed > 0);
        // The lift cell and the ballonet report the same pressure differential.
        Assert.Equal(enough.Cell(0).pressureDifferential, enough.Cell(1).pressureDifferential);
    }

    [Fact]
    public void ABallonetIsFullOnlyWhenItsAirFillsItAtTheSharedPressure()
    {
        Game air = Craft.Load(GameScenes.FLIGHT);
        air.Fill(1, 100);
        air.Run(2);
        Assert.Equal(100, air.Cell(1).gasVolume, 0);
        // Air in the ballonet weighs as much as the air it displaces, so it gives about no lift.
        Assert.InRange(air.Envelope().lift, -0.01, 0.01);

        Game game = Craft.Load(GameScenes.FLIGHT);
        game.Fill(0, 1000);
        game.Fill(1, 600);
        game.Run(2);
        ModuleGasCell lift = game.Cell(0), ballonet = game.Cell(1);
        // Worked case: 600 m³ of air squeezed into the 500 m³ ballonet gives 600 / 500 = 1.2
        // atmospheres, that is 0.2 atm over, while the 1000 m³ lift cell keeps its volume at no
        // differential.
        Assert.Equal(500, ballonet.gasVolume);
        Assert.Equal(0.2 * ModuleGasCell.ATM_TO_PA, ballonet.pressureDifferential, 0);
        Assert.Equal(1000, lift.gasVolume, 0);
        Assert.Equal(0, lift.pressureDifferential);
    }
}
