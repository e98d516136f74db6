/*
 * The tests load the example craft in one scene, drive it with Fill, Run and Click, and check that
 * the controller's menu values, buttons and status window agree with what the envelope, the gas
 * cells and the vessel report themselves. Each test starts from a fresh save path. Click's result
 * names a button's label before and after the press, which is how label flips are checked, and "no
 * shown button" when the button is hidden. Values shown by the controller only catch up after at
 * least one Run, so every check on them follows a Run.
 */
using System;
using System.Text.RegularExpressions;
using Aerostat;
using Xunit;

public class ControllerTests
{
    [Fact]
    public void FlightDisplayFollowsTheCraft()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        // 1200 m³ of ground-level lift gas is enough to raise the craft, so after 300 ticks the
        // controller follows a climbing vessel rather than one at rest.
        game.Fill(0, 1200);
        game.Run(300);
        ModuleAerostatControler c = game.Controller();
        // Compared to five places because the vessel's total mass is a float sum of part mass and
        // resource mass.
        Assert.Equal(game.vessel.GetTotalMass(), c.Value("totalMass"), 5);
        Assert.Equal(game.Envelope().lift, c.Value("CurLift"), 3);
        // 2000 is the lift cell's store size alone; the ballonet's 500 m³ is not added to it.
        Assert.Equal(2000, c.Value("totalVolume"));
        Assert.Equal(game.Cell(0).pressureDifferential, c.Value("maxPressureDiff"), 3);
        Assert.Equal(game.vessel.verticalSpeed, c.Value("rate"), 3);
        Assert.Equal(90, c.Value("trim"), 1);
    }

    [Fact]
    public void EditorShowsTheCraftForTheChosenBody()
    {
        Game game = Craft.Load(GameScenes.EDITOR);
        // The controller is fetched before the first Run, and its values are only filled in by
        // that Run.
        ModuleAerostatControler c = game.Controller();
        game.Run(1);
        Assert.Equal(EditorLogic.fetch.ship.GetTotalMass(), c.Value("totalMass"), 5);
        // 3000 matches the tank part's starting hydrogen.
        Assert.Equal(3000, c.Value("totalLiftGas"));
        Assert.Equal(2000, c.Value("totalVolume"));
        double h2 = ModuleGasCell.resourceInfo[ModuleGasCell.HYDROGEN].KgPerM3;
        // Worked lift: 2000 m³ × (sea-level air density of Bodies[1] − hydrogen's kg/m³) × 0.001.
        // Bodies[1] is the body the button first names.
        Assert.Equal(2000 * (FlightGlobals.Bodies[1].atmDensityASL - h2) * 0.001, c.Value("totalLift"), 3);

        // After the switch to Bodies[3], a further Run is needed before totalLift uses that body's
        // air. The second press goes back to Kerbin.
        Assert.Equal("pressed Body(Kerbin) (now Body(Duna))", game.Click("toggleBody"));
        game.Run(1);
        Assert.Equal(2000 * (FlightGlobals.Bodies[3].atmDensityASL - h2) * 0.001, c.Value("totalLift"), 3);
        Assert.Equal("pressed Body(Duna) (now Body(Kerbin))", game.Click("toggleBody"));
    }

    [Fact]
    public void PressureHoldRetargetsBallonetsThenLiftCellsWhenNoPressure()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        Assert.Equal("pressed Pres Hold On (now Pres Hold Off)", game.Click("toggleMaintainPa"));
        // Moles per m³ that the hold aims at, from n/V = p/(RT) with p = 101325 + 700 Pa at the
        // envelope part's temperature.
        double perM3 = (101325 + 700) / (ModuleGasCell.R * game.parts[1].temperature);
        game.Run(1);
        // On the first tick only the 500 m³ ballonet is retargeted, filling it at that density,
        // while the lift cell stays at 0.
        Assert.Equal(500 * perM3, game.Cell(1).targetMoles, 2);
        Assert.Equal(0, game.Cell(0).targetMoles);
        game.Run(1);
        // The 2000 m³ lift cell is retargeted only on the following tick.
        Assert.Equal(2000 * perM3, game.Cell(0).targetMoles, 2);
    }

    [Fact]
    public void PressureHoldLeavesTargetsOutOfBand()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        // 2100 m³ at ground is more than the 2000 m³ envelope holds, so the pressure ends above
        // the band the hold acts in.
        game.Fill(0, 2100);
        game.Run(2);
        Assert.True(game.Envelope().Pressure() > 800);
        float target = game.Cell(0).targetMoles;
        game.Click("toggleMaintainPa");
        game.Run(1);
        // Turning the hold on here changes neither target.
        Assert.Equal(target, game.Cell(0).targetMoles);
        Assert.Equal(0, game.Cell(1).targetMoles);
    }

    [Fact]
    public void AltitudeHoldRetargetsForTheSetAltitudeIn100mSteps()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        ModuleAerostatControler c = game.Controller();
        Assert.Equal("pressed Altitude Off (now Altitude On)", game.Click("toggleAltitudeEvent"));
        Assert.True(c.Fields["altitudeSet"].guiActive);
        float atGround = game.Cell(0).targetMoles;
        // At the set altitude, the ground, the lift cell's target carries the craft, and the
        // ballonet's fills the share of the envelope that the lift gas leaves.
        double lift = ModuleGasCell.calcVolume(atGround, game.parts[0].temperature, 101325) / 2000;
        // Both volumes are taken at ground pressure and the envelope part's temperature, so the
        // two shares are directly comparable.
        double ballonet = ModuleGasCell.calcVolume(game.Cell(1).targetMoles, game.parts[0].temperature, 101325) / 500;
        Assert.Equal(1, lift + ballonet, 2);

        game.Click("AltitudePlusEvent");
        // Each press moves the set altitude by 100 m.
        Assert.Equal(100, c.Value("altitudeSet"));
        float at100 = game.Cell(0).targetMoles;
        Assert.NotEqual(atGround, at100);
        game.Click("AltitudeMinusEvent");
        // Stepping back gives exactly the ground target again, so the target depends only on the
        // set altitude.
        Assert.Equal(atGround, game.Cell(0).targetMoles);
        double weight = game.vessel.GetTotalMass() * 9.81;
        // Store amounts are in m³, so moles are divided by MOLES_PER_M3.
        game.Store(0, "Hydrogen").amount = atGround / ModuleGasCell.MOLES_PER_M3;
        game.Run(2);
        // Two ticks later the envelope's lift is within 5% of the weight.
        Assert.InRange(game.Envelope().lift, weight * 0.95, weight * 1.05);

        game.Click("toggleAltitudeEvent");
        Assert.False(c.Fields["altitudeSet"].guiActive);
        // With the hold off, the step buttons are hidden as well as the field.
        Assert.Equal("no shown button AltitudePlusEvent", game.Click("AltitudePlusEvent"));
    }

    [Fact]
    public void VentingAndTrimSwitchesFlipTheirLabels()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        // Each press flips the label, and the second press restores it.
        Assert.Equal("pressed Venting On (now Venting Off)", game.Click("togglePreventVenting"));
        Assert.Equal("pressed Venting Off (now Venting On)", game.Click("togglePreventVenting"));
        Assert.Equal("pressed Trim Hold On (now Trim Hold Off)", game.Click("toggleMaintainTrim"));
        Assert.Equal("pressed Trim Hold Off (now Trim Hold On)", game.Click("toggleMaintainTrim"));
    }

    [Fact]
    public void StatusWindowShowsWhatTheControllerWorksOut()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        // The window is opened before the craft is filled, so it is already showing when the
        // vessel starts to move.
        game.Click("toggleGUI");
        game.Fill(0, 1200);
        game.Run(300);
        ModuleAerostatControler c = game.Controller();
        string window = game.Gui();
        Assert.Contains(" Vol 2000 m³", window);
        Assert.Contains("Bouy " + c.totalBuoyancy.ToString("F3") + " KN", window);
        Assert.Contains("Trim +90°", window);
        // The rate is printed with a sign and three decimals.
        Assert.Contains("Rate " + c.rate.ToString("+0.000") + " m/s", window);
        Assert.Contains(" Alt " + game.vessel.altitude.ToString("F0") + " m", window);
        // One draw shows the window title exactly once.
        Assert.Single(Regex.Matches(window, "AeroStat"));

        // Dragged, the window stays where it is put; closed with X and opened again, it is drawn once.
        UnityEngine.GUI.dragX = 50;
        UnityEngine.GUI.dragY = 30;
        // A drag is applied on one draw and shows in the position reported by the next.
        game.Gui();
        Assert.StartsWith("[AeroStat] at 60, 40", game.Gui());
        // Pressing X on one draw closes the window, so the following draw is empty.
        UnityEngine.GUI.click = "X";
        game.Gui();
        Assert.Equal("", game.Gui());
        game.Click("toggleGUI");
        // Reopening draws the window once, not twice, so closing it must have taken its callback
        // off the post-draw queue.
        Assert.Single(Regex.Matches(game.Gui(), "AeroStat"));
    }

    [Fact]
    public void AModifiedVesselIsSearchedAgain()
    {
        Game game = Craft.Load(GameScenes.FLIGHT);
        ModuleAerostatControler c = game.Controller();
        // After one tick the volume is 0, so the controller has searched the vessel again and
        // found no envelope.
        Assert.Equal("envelope detached", game.Detach("envelope"));
        game.Run(1);
        Assert.Equal(0, c.Value("totalVolume"));
    }
}
