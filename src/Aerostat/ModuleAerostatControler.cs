/*
 * Coordinates every gas cell and envelope on the vessel from one controller part. In flight,
 * OnStart collects the vessel's ModuleGasCell and ModuleAerostat modules, and the lists are
 * refreshed whenever this vessel is modified. FixedUpdate can retarget cell moles to hold envelope
 * pressure and keeps the part's atmosphere resource at half capacity. OnUpdate gathers volume,
 * pressure, lift, buoyancy, vertical rate and trim into fields and the GUI window, while altitude
 * hold sets each cell's targetMoles whenever it is switched on or the altitude is stepped. In the
 * editor, it lists bodies with an atmosphere and estimates volume, lift gas, mass and maximum lift
 * for the selected body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aerostat
{
    public class ModuleAerostatControler : PartModule
    {
        private static string modTag = "[AirshipControler] ";
        /// <summary>
        /// Pressure hold aims at 700 Pa above ambient and treats 600 to 800 Pa as close enough;
        /// these fields are static, so every controller shares them.
        /// </summary>
        private static float targetPressure = 700.0f;
        private static float targetPressureTol = 100.0f;
        /// <summary>
        /// Degrees per radian, which is 180/π.
        /// </summary>
        private static double RadToDeg = 57.29577951308232;

        public float totalMoles = 0.0f;
        /// <summary>
        /// Previous-frame values, saved in OnUpdate before rate is refreshed.
        /// </summary>
        private float lastRate = 0.0f;
        private double lastAltitude = 0.0d;
        /// <summary>
        /// The part's atmosphere resource, found or created in flight OnStart and held at half full
        /// by FixedUpdate.
        /// </summary>
        private PartResource IntakeAtm=null;
        /// <summary>
        /// Created in OnStart and fed by OnUpdate, so OnUpdate needs OnStart to have run first.
        /// </summary>
        private AerostatControlGUI GUIWindow = null;

        /// <summary>
        /// locateEnvelopes replaces these lists on start and on every modification of this vessel.
        /// </summary>
        protected List<ModuleGasCell> cellList = new List<ModuleGasCell>();
        protected List<ModuleAerostat> envelopeList = new List<ModuleAerostat>();
        protected List<CelestialBody> bodiesWithAtmosphere = new List<CelestialBody>();
        /// <summary>
        /// -1 means no body is chosen yet; GetPlanetsWithAtmosphereList then picks Kerbin if
        /// present, or else the first body.
        /// </summary>
        protected int currentBodyIndex = -1;
        protected CelestialBody currentBody = null;

        [KSPField(guiActive = true, guiActiveEditor = false, guiFormat = "+0.000;-0.000; 0.000", guiName = "Vert Rate", guiUnits = "m/s")]
        public float rate = 0.0f;

        /// <summary>
        /// Counters that HoldPressure increments in its branches.
        /// </summary>
        public float d1 = 0.0f;
        public float d2 = 0.0f;
        public float d3 = 0.0f;
        public float d4 = 0.0f;

        /// <summary>
        /// These are persisted with the vessel, so the toggled modes survive saving and loading.
        /// </summary>
        [KSPField(isPersistant = true)]
        private bool preventVenting = false;
        [KSPField(isPersistant = true)]
        private bool MaintainPa = false;
        [KSPField(isPersistant = true)]
        private bool MaintainTrim = false;
        [KSPField(isPersistant = true)]
        private bool holdAltitude = false;

        /// <summary>
        /// Target altitude in metres, stepped by 100 m; its field is shown only while altitude hold
        /// is on.
        /// </summary>
        [KSPField(guiActive = false, guiActiveEditor = false, guiFormat = "F0", guiName = "Set Altitude", guiUnits = " m")]
        private double altitudeSet = 0.0d;

        [KSPField(guiActive = true, guiActiveEditor = true, guiFormat = "F3", guiName = "Mass", guiUnits = " Tons")]
        public float totalMass = 0.0f;
        /// <summary>
        /// Estimated in the editor from the selected body's sea-level density.
        /// </summary>
        [KSPField(guiActive = false, guiActiveEditor = true, guiFormat = "F3", guiName = "Max Lift", guiUnits = " KN")]
        public float totalLift = 0.0f;
        /// <summary>
        /// In flight, this is the sum of every envelope's lift.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = true, guiFormat = "F3", guiName = "Lift", guiUnits = " KN")]
        public float CurLift = 0.0f;

        /// <summary>
        /// CurLift minus the vessel's weight; a positive value means a net upward force.
        /// </summary>
        public float totalBuoyancy = 0.0f;

        [KSPField(guiActive = false, guiActiveEditor = true, guiFormat = "F1", guiName = "Lift Gas", guiUnits = " m3(STP)")]
        public float totalLiftGas = 0.0f;
        [KSPField(guiActive = true, guiActiveEditor = true, guiFormat = "F1", guiName = "Volume", guiUnits = " m3")]
        protected float totalVolume = 0.0f;
        [KSPField(guiActive = true, guiActiveEditor = false, guiFormat = "F1", guiName = "Max Pressure", guiUnits = " Pa")]
        public float maxPressureDiff = 0.0f;
        [KSPField(guiActive = true, guiActiveEditor = false, guiFormat = "f1", guiName = "Trim", guiUnits = "Deg")]
        public float trim = 0.0f;

        /// <summary>
        /// Each toggle flips its persisted flag and relabels its button to the action the next
        /// click will take.
        /// </summary>
        [KSPEvent(active = true, guiActive = true, guiActiveEditor = false, guiName = "Trim Hold On")]
        public void toggleMaintainTrim()
        {
            MaintainTrim = !MaintainTrim;
            if (MaintainTrim)
                Events["toggleMaintainTrim"].guiName = "Trim Hold Off";
            else
                Events["toggleMaintainTrim"].guiName = "Trim Hold On";
        }
        [KSPEvent(active = true, guiActive = true, guiActiveEditor = false, guiName = "Pres Hold On")]
        public void toggleMaintainPa()
        {
             MaintainPa = !MaintainPa;
             if (MaintainPa)
                 Events["toggleMaintainPa"].guiName = "Pres Hold Off";
             else
                 Events["toggleMaintainPa"].guiName = "Pres Hold On";
        }

        /// <summary>
        /// Cycles the editor's body choice and wraps to the first body; it does nothing before the
        /// list is filled.
        /// </summary>
        [KSPEvent(active = true, guiActive = false, guiActiveEditor = true, guiName = "Body()")]
        public void toggleBody()
        {
            if (bodiesWithAtmosphere.Count > 0)
            {
                currentBodyIndex++;
                if (currentBodyIndex >= bodiesWithAtmosphere.Count)
                    currentBodyIndex = 0;
                currentBody = bodiesWithAtmosphere[currentBodyIndex];
                Events["toggleBody"].guiName = "Body(" + currentBody.name + ")";
            }
        }
     
        [KSPEvent(active = true, guiActive = true, guiActiveEditor = true, guiName = "Venting On")]
        public void togglePreventVenting()
        {
            preventVenting = !preventVenting;
            if (preventVenting)
                Events["togglePreventVenting"].guiName = "Venting Off";
            else
                Events["togglePreventVenting"].guiName = "Venting On";
        }

        [KSPEvent(active = true, guiActive = true, guiActiveEditor = false, guiName = "GUI")]
        public void toggleGUI()
        {
            GUIWindow.guiVisible = !GUIWindow.guiVisible;
            GUIWindow.guiVisible = true; // All Ways Visible
        }

        /// <summary>
        /// Turning hold on retargets the cells at once, and the altitude field and the +/- buttons
        /// are shown only while hold is on.
        /// </summary>
        [KSPEvent(active = true, guiActive = true, guiActiveEditor = false, guiName = "Altitude Off")]
        public void toggleAltitudeEvent()
        {
            Debug.Log(modTag + "-> toggleAltitudeEvent");

            holdAltitude = !holdAltitude;
            if (holdAltitude)
            {
                Events["toggleAltitudeEvent"].guiName = "Altitude On";
                Events["toggleAltitudeEvent"].guiActive = holdAltitude;
                SetForAltitude(altitudeSet);
            }
            else
            {
                Events["toggleAltitudeEvent"].guiName = "Altitude Off";
            }
            Fields["altitudeSet"].guiActive = holdAltitude;
            Events["AltitudePlusEvent"].guiActive = holdAltitude;
            Events["AltitudeMinusEvent"].guiActive = holdAltitude;

            Debug.Log(modTag + "toggleAltitudeEvent ->");
        }

        /// <summary>
        /// Raises the target by 100 m, for example from 1000 to 1100, and retargets only while hold
        /// is on.
        /// </summary>
        [KSPEvent(active = true, guiActive = true, guiActiveEditor = false, guiName = "Altitude +")]
        public void AltitudePlusEvent()
        {
            altitudeSet += 100.0d;
            if (holdAltitude)
                SetForAltitude(altitudeSet);

            Events["toggleAltitudeEvent"].guiActive = true;
        }

        [KSPEvent(active = true, guiActive = true, guiActiveEditor = false, guiName = "Altitude -")]
        public void AltitudeMinusEvent()
        {
            altitudeSet -= 100.0d;
            if (holdAltitude)
                SetForAltitude(altitudeSet);

            Events["toggleAltitudeEvent"].guiActive = true;
        }

        /// <summary>
        /// Rebuilds the list of bodies with an atmosphere, leaving out the body named Sun. An index
        /// already chosen is kept, so a repeat call keeps the selection as long as the body order
        /// is unchanged.
        /// </summary>
        protected void GetPlanetsWithAtmosphereList()
        {
            bodiesWithAtmosphere.Clear();

            for (int j = 0; j < FlightGlobals.Bodies.Count; j++)
            {
                
                if ((FlightGlobals.Bodies[j].atmosphere) && (FlightGlobals.Bodies[j].name != "Sun"))
                {
                    bodiesWithAtmosphere.Add(FlightGlobals.Bodies[j]);
                    if ((FlightGlobals.Bodies[j].name == "Kerbin") && (currentBodyIndex == -1))
                        currentBodyIndex = bodiesWithAtmosphere.Count - 1;
                }
            }
            if (bodiesWithAtmosphere.Count > 0)
            {
                if(currentBodyIndex == -1)
                    currentBodyIndex = 0;

                currentBody = bodiesWithAtmosphere[currentBodyIndex];

                if (currentBodyIndex >= 0)
                    Events["toggleBody"].guiName = "Body(" + currentBody.name + ")";
                else
                    Events["toggleBody"].guiName = "Body()";

            }
        }

        /// <summary>
        /// Works out how much lift gas the vessel needs at setAltitude and writes it as
        /// targetMoles. The air density there, minus hydrogen's density, gives the net lift per m3.
        /// The vessel mass over that net density, scaled by liftMultiplier, is the gas volume
        /// needed; this is turned into moles at the altitude's pressure and temperature, and then
        /// into a volume at STP.
        /// </summary>
        protected void SetForAltitude(double setAltitude)
        {
            double currentPressirePascals = vessel.mainBody.GetPressure(setAltitude) * 1000.0d;
            double currentTemperatureKelvin = vessel.mainBody.GetTemperature(setAltitude);
            // GetDensity takes kilopascals, as GetPressure gives them.
            double currentDensityKgPerM3 = vessel.mainBody.GetDensity(currentPressirePascals * 0.001d, currentTemperatureKelvin);

                // remove the density of the envelope gas
            currentDensityKgPerM3 -= ModuleGasCell.resourceInfo[ModuleGasCell.HYDROGEN].KgPerM3;
                // calc the mass the envelpe needs to replace, the vessel's tonnes in kilograms
            double m3eAtmAtT = vessel.GetTotalMass() * 1000.0d / (currentDensityKgPerM3 * ModuleGasCell.liftMultiplier);

                // Calc Gas Moles at T
            double calcMoles = currentPressirePascals * m3eAtmAtT / (ModuleGasCell.R * currentTemperatureKelvin);

                // what does that equate to at STP... replace 1 atm for 1m3 @ STP
            double scratch = ModuleGasCell.molesToSTPVolume(calcMoles);

            // Nothing is targeted until OnUpdate has measured a nonzero totalVolume. vPer is the
            // fraction of the envelope to fill, capped at 1; for example, 600 m3 needed of 1000
            // gives 0.6.
            if (totalVolume > 0.001)
            {
                double gasVolume = 0.0d;
                // Moles in one cubic metre at the target altitude's pressure and temperature.
                double molesPer = ModuleGasCell.calcMoles(currentPressirePascals, 1.0d, currentTemperatureKelvin);
                double vPer = scratch / totalVolume;
                if (vPer > 1.0d)
                    vPer = 1.0d;

                for (int j = 0; j < cellList.Count; j++)
                {
                    // Cells whose gasLeak is at or above NOT_A_LEAK keep their current targets.
                    if (cellList[j].gasLeak < ModuleGasCell.NOT_A_LEAK)
                    {
                        // With vPer 0.6, a 100 m3 lift cell targets the moles of 60 m3, and a 100
                        // m3 ballonet targets the moles of the remaining 40 m3.
                        gasVolume = vPer * cellList[j].cellVolume;
                        cellList[j].targetMoles = (float)(gasVolume * molesPer);
                        if (!cellList[j].liftCell)
                        {
                            // A ballonet instead takes the moles for the volume that the lift gas
                            // leaves unfilled.
                            cellList[j].targetMoles = (float)ModuleGasCell.calcMoles(currentPressirePascals, 
                                                                cellList[j].cellVolume - gasVolume, 
                                                                currentTemperatureKelvin);
                            continue;
                        }
                    }
                 }
            }
        }

        /// <summary>
        /// Refills both lists from the vessel and returns the cell count; with no vessel, both
        /// lists stay empty and 0 is returned.
        /// </summary>
        private int locateEnvelopes()
        {
            cellList.Clear();
            envelopeList.Clear();
            if (vessel != null)
            {
                cellList = vessel.FindPartModulesImplementing<ModuleGasCell>();
                envelopeList = vessel.FindPartModulesImplementing<ModuleAerostat>();
            }
            return cellList.Count;
        }

       /// <summary>
       /// The handler is subscribed to the global vessel-modified event, so it rescans only when
       /// this part's own vessel changes.
       /// </summary>
       public void VesselModifiedEvent(Vessel v)
        {
            if(v == part.vessel)
                locateEnvelopes();
        }

        /// <summary>
        /// Reads each envelope's highest lift-cell pressure differential. Above 800 Pa, or above 0
        /// but under 600 Pa, it takes the first branch; between 600 and 800 Pa nothing changes. At
        /// 0 or below, ballonets are retargeted first, and lift cells only on a pass where no
        /// ballonet target moved; the cell loops cover every cell on the vessel, not only this
        /// envelope's.
        /// </summary>
        protected void HoldPressure()
        {
            float gasRequired;
            float molesRequired;
            bool aChanged;

            for (int i = 0; i < envelopeList.Count; i++)
            {
                d1++;
                aChanged = false;
                float currentPressure = envelopeList[i].Pressure();
                if ((currentPressure > targetPressure + targetPressureTol) || ((currentPressure > 0) && (currentPressure < targetPressure - targetPressureTol)))
                {
                    d2 += 1;
                    // calc the gas volume needed to achieve the pressure.

                    gasRequired = (float)(envelopeList[i].totalVolume / (ModuleGasCell.R * part.temperature));
                }
                else
                {
                    if (currentPressure <= 0)
                    {
                        d3++;
                        for (int j = 0; j < cellList.Count; j++)
                        {
                            if (!cellList[j].liftCell)
                            {
                                d4++;
                                // Ballonet target is the moles that hold 700 Pa above ambient in the
                                // cell volume at part temperature (n = PV/RT).
                                molesRequired = (float)(((cellList[j].AmbientPressure() + targetPressure) * cellList[j].cellVolume) / (ModuleGasCell.R * part.temperature));

                                // For example, ambient 101325 Pa, 100 m3 and 288 K, with R as
                                // 8.314, give about 4261 moles. A target already within 1 of that
                                // is left alone and does not count as a change.
                                if (Math.Abs(cellList[j].targetMoles - molesRequired) > 1.0f)
                                {
                                    aChanged = true;
                                    cellList[j].targetMoles = molesRequired;
                                }
                            }
                        }
                        // Lift cells are retargeted only once no ballonet's target changed.
                        if(!aChanged)
                        {
                            for (int j = 0; j < cellList.Count; j++)
                            {
                                if (cellList[j].liftCell)
                                {
                                    molesRequired = (float)(((cellList[j].AmbientPressure() + targetPressure) * cellList[j].cellVolume) / (ModuleGasCell.R * part.temperature));
                                    cellList[j].targetMoles = molesRequired;
                                }
                            }
                        }
                    }
                }
            }
        }
        
        protected void CapPressure()
        {
        }

        /// <summary>
        /// Computes the editor-only estimates; the local cellList array shadows the field, so the
        /// flight list is untouched. Cells on parts outside the ship and cells holding atmosphere
        /// are skipped, and then every part's hydrogen resource amount is added to the lift gas.
        /// This needs currentBody from GetPlanetsWithAtmosphereList.
        /// </summary>
        protected void CalcEditorDisplayParams()
        {
            if (EditorLogic.RootPart != null)
            {

                totalLiftGas = 0.0f;
                totalVolume = 0.0f;
 
                ModuleGasCell[] cellList = ModuleGasCell.FindObjectsOfType<ModuleGasCell>();

                for (int j = 0; j < cellList.Length; j++)
                {
                    if ((cellList[j].gasIndex != ModuleGasCell.ATMOSPHERE) &&
                        (EditorLogic.SortedShipList.IndexOf(cellList[j].part) >= 0))
                    {
                        totalVolume += cellList[j].cellVolume;
                        totalLiftGas += cellList[j].gasVolume;
                    }
                }
                for (int j = 0; j < EditorLogic.SortedShipList.Count; j++)
                {
                    PartResourceList prl = EditorLogic.SortedShipList[j].Resources;
                    if (prl != null)
                    {
                        PartResource pr = prl.Get(ModuleGasCell.resourceInfo[ModuleGasCell.HYDROGEN].id);
                        if (pr != null)
                            totalLiftGas += (float)pr.amount;
                    }
                }
                totalMass = EditorLogic.fetch.ship.GetTotalMass();
                double rho = currentBody.atmDensityASL - ModuleGasCell.resourceInfo[ModuleGasCell.HYDROGEN].KgPerM3;
                // Volume times the net density over hydrogen, converted from kg by 0.001 and
                // scaled by liftMultiplier; 1000 m3 at a net 1.1 kg/m3 gives 1.1 before the
                // multiplier.
                totalLift = (float)((totalVolume * rho * 0.001) * ModuleGasCell.liftMultiplier);
            }
        }

        //
        // This is 'required' for a part module
        // This part gets called when the part is 'started', like when it's placed or when the simulation starts
        //
        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            // The editor needs only the body list for its estimates. In flight, cells are found,
            // rescans are subscribed, and an empty 4-unit atmosphere resource is added if the part
            // lacks one.
            if (HighLogic.LoadedScene == GameScenes.EDITOR)
            {
                GetPlanetsWithAtmosphereList();
            }
            else
            {


                locateEnvelopes();
                GameEvents.onVesselWasModified.Add(VesselModifiedEvent);

                IntakeAtm = part.Resources.Get(ModuleGasCell.resourceInfo[ModuleGasCell.ATMOSPHERE].id);
                if (IntakeAtm == null)
                {
                    ConfigNode cN = new ConfigNode("RESOURCE");
                    cN.AddValue("name", ModuleGasCell.resourceInfo[ModuleGasCell.ATMOSPHERE].name);
                    cN.AddValue("maxAmount", "4");
                    cN.AddValue("amount", 0.0f);
                    cN.AddValue("flowState", "true");
                    IntakeAtm = part.AddResource(cN);
                }
            }

            GUIWindow = new AerostatControlGUI();
        }

        /// <summary>
        /// Unsubscribes, so the global event stops calling this module after it is destroyed.
        /// </summary>
        public void OnDestroy()
        {
            GameEvents.onVesselWasModified.Remove(VesselModifiedEvent);
            GUIWindow = null;
        }

        /// <summary>
        /// In flight, pressure hold runs only when enabled, and then the atmosphere resource is
        /// pinned at half its capacity, 2 of 4, each tick; without the resource the tick ends
        /// early. In the editor, the estimates are redone every tick.
        /// </summary>
        public void FixedUpdate()
        {
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                if (cellList == null)
                    locateEnvelopes();
                if (MaintainPa)
                    HoldPressure();
                if (IntakeAtm == null)
                {
                    IntakeAtm = part.Resources.Get(ModuleGasCell.resourceInfo[ModuleGasCell.ATMOSPHERE].id);
                    if (IntakeAtm == null)
                        return;
                }
                IntakeAtm.amount = IntakeAtm.maxAmount / 2.0d;
            }
            else if (HighLogic.LoadedScene == GameScenes.EDITOR)
            {
                CalcEditorDisplayParams();
            }
        }



        /// <summary>
        /// Runs the flight display pass, which needs the lists from locateEnvelopes and the GUI
        /// window from OnStart.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            totalVolume = 0.0f;

            totalMass = vessel.GetTotalMass();

            maxPressureDiff = 0.0f;

            for (int j = 0; j < cellList.Count; j++)
            {
                if ((cellList[j].liftCell) && (cellList[j].gasLeak < ModuleGasCell.NOT_A_LEAK))
                {
                    totalVolume += cellList[j].cellVolume;
                }
                if (cellList[j].pressureDifferential > maxPressureDiff)
                {
                    maxPressureDiff = cellList[j].pressureDifferential;
                }
            }

            // now calc the total vertical lift of all gas cells...
            CurLift = 0.0f;
            for (int j = 0; j < envelopeList.Count; j++)
            {
                CurLift += envelopeList[j].lift;
            }

            // kN minus tonnes times m/s2, which is also kN; 15 kN of lift on a 1 t vessel at 9.81
            // m/s2 gives 5.19.
            totalBuoyancy = (float)(CurLift - FlightGlobals.getGeeForceAtPosition(part.bodyLiftLocalPosition).magnitude * totalMass);
            lastAltitude = vessel.altitude;
            // Previous values are saved before the new vertical speed is read.
            lastRate = rate;
            rate = (float)part.vessel.verticalSpeed;
            // Trim is the angle of the vessel's up vector above the horizontal: the arcsine of its dot
            // product with the ship up axis, in degrees.
            trim = (float)(Math.Asin(Vector3d.Dot(FlightGlobals.ship_upAxis, vessel.GetTransform().up)) * RadToDeg);

            GUIWindow.SetDisplayVolume(0, totalVolume);
            GUIWindow.SetDisplayBouyancy(totalBuoyancy);
            GUIWindow.SetDisplayTrim(trim);
            GUIWindow.SetDisplayRate(rate);
            GUIWindow.SetDisplayAltitude((float)lastAltitude);
        }
    }
}
