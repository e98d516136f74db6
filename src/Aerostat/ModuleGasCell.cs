/*
 * Models one gas cell of a part as a part resource whose amount is the number of moles divided by
 * MOLES_PER_M3. OnStart loads the shared gas table once and sizes the resource to cellVolume. In
 * flight, FixedUpdate applies any leak; while pressure is above ambient it then runs the relief
 * valve, the overfill cap and the rupture roll; last, AdjustFill pumps toward targetMoles using
 * electric charge. Within this class, pressureDifferential, which FixedUpdate tests, is set only
 * by CalcPressureVolume. The static tables and flags are shared by every cell.
 */
using System;
using DebugUtil;
using KSP;
using KSP.IO;
using UnityEngine;

namespace Aerostat
{
  public class ModuleGasCell : PartModule
  {
    /// <summary>
    /// Set in AdjustFill by converting maxFillRate to moles per second at ambient pressure and part
    /// temperature; it keeps its last value while the temperature is too low to compute with.
    /// </summary>
    protected float maxFillRateMoles = -1;

    /// <summary>
    /// Leak rate, where a value at or below NOT_A_LEAK means intact. CheckRupture starts and grows
    /// it, and CheckLeak and AdjustFill subtract it from the resource.
    /// </summary>
    public float gasLeak = 0;
    public bool venting = false;

    public struct ResourceInfo
    {
      public string name;
      public double KgPerM3;
      public double KgPerMole;
      public int id;
      public bool track;

      public void Setup(PartResourceDefinition resource)
      {
        id = resource.id;
        KgPerM3 = resource.density * 1000 /* 1 T/m³ = 1 Kg/L = 1000 Kg/m³ */;
        // Mass per mole from mass per cubic metre at standard molar volume; for example, 0.08988 /
        // 44.03 ≈ 0.00204 kg.
        KgPerMole = KgPerM3 / MOLES_PER_M3;
      }
    }

    /// <summary>
    /// The values index resourceInfo and gasIndex, so the table entries must stay in this order.
    /// </summary>
    private enum RESOURCES : int
    {
      VACUUM = 0,
      ATMOSPHERE = 1,
      HYDROGEN = 2,
      HELIUM = 3,
    }

    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Name", isPersistant = true)]
    public string cellName = "Gas Cell";
    
    [KSPField(isPersistant = true)]
    public int gasIndex = (int)RESOURCES.HYDROGEN;

    [KSPField(guiActive = false, guiActiveEditor = true, guiFormat = "F1", guiName = "Volume", guiUnits = " m3", isPersistant = true)]
    public float cellVolume = 1f;

    [KSPField(guiActive = false, guiActiveEditor = true, guiFormat = "F0", guiName = "Fill Rate", guiUnits = " m3/s", isPersistant = true)]
    public float maxFillRate = 20;

    /// <summary>
    /// Over-pressure in atmospheres above which CheckRupture may roll a burst: 0.5 atm is 50662.5
    /// Pa.
    /// </summary>
    [KSPField(isPersistant = true)]
    public float maxPressure = 0.5f;

    /// <summary>
    /// Over-pressure in atmospheres at which the relief valve opens: 0.3 atm is about 30398 Pa.
    /// </summary>
    [KSPField(isPersistant = true)]
    public float ERVPressure = 0.3f;

    [KSPField(isPersistant = true)]
    public float ERVRate = 10;

    [KSPField(isPersistant = true)]
    public bool liftCell = false;

    [KSPField(isPersistant = true)]
    public bool AmbientATM = false;

    public float debug1 = -2;
    public float debug2 = -2;
    public float debug3 = -2;
    public float debug4 = -2f;
    public float debug5 = -2;
    public float debug6 = -2;

    [KSPField(isPersistant = true)]
    public Vector3 COL;

    [KSPField(guiActive = true, guiActiveEditor = false, guiFormat = "F1", guiName = "Tgt Moles", isPersistant = true)]
    public float targetMoles = 0;

    [KSPField(guiActive = true, guiFormat = "F1", guiName = "Moles", isPersistant = true)]
    public float gasMoles = 0;

    [KSPField(guiActive = true, guiActiveEditor = false, guiFormat = "F2", guiName = "Vol", guiUnits = " m3", isPersistant = false)]
    public float gasVolume = 0;

    [KSPField(guiActive = true, guiActiveEditor = false, guiFormat = "F3", guiName = "Pressure", guiUnits = " Pa", isPersistant = false)]
    public float pressureDifferential = 0;

    [KSPField(isPersistant = true)]
    public float baseLength = 5;

    [KSPField(isPersistant = true)]
    public float baseRadius = 5;

    public bool volumeSet;
 
    [KSPField(guiActive = false, guiActiveEditor = false, guiFormat = "S", guiName = "Cheat x ", isPersistant = false)]
    public static float liftMultiplier = 1f;

    public static float ATM_TO_PA = 101325;
    public static double R = 8.314459848;
    public static double M3_PER_MOLE = 0.022710953;
    /// <summary>
    /// Reciprocal of M3_PER_MOLE, which converts between resource amount and moles.
    /// </summary>
    public static double MOLES_PER_M3 = 44.03161769;
    public static double STANDARD_TEMP = 273.15;
    public static double STANDARD_PRESSURE = 1e5;
    public static float KERBIN_ATM_DENSITY_STP = 1.2f;

    /// <summary>
    /// A sentinel tested with exact equality; while targetMoles holds it, AdjustFill does no
    /// pumping.
    /// </summary>
    public static float DISABLE_TARGET_FILL = -1.0f;

    public const int VACUUM = (int)RESOURCES.VACUUM;
    public const int ATMOSPHERE = (int)RESOURCES.ATMOSPHERE;
    public const int HYDROGEN = (int)RESOURCES.HYDROGEN;
    public const int HELIUM = (int)RESOURCES.HELIUM;

    public const int MIN_GAS = (int)RESOURCES.ATMOSPHERE;
    /// <summary>
    /// One past HELIUM, used as the modulus in changeGas so that the index wraps from 3 to 0.
    /// </summary>
    public const int MAX_GAS = (int)RESOURCES.HELIUM + 1;

    public const float MIN_ADJUST = 0.01f;
    public static float NOT_A_LEAK = MIN_ADJUST;
    public const double MIN_RESOURCE = 0.0000001;     // Round off to 0

    public const double PUMP_CHARGE_PER_MOLE = 0.01;

    // The cell's own Lift and Ballonet buttons step by the envelope's starting step.
    public const float STEP_MOLES = 1000.0f;

    static string modTag = "[GasCell] ";

    [KSPEvent(active = true, guiActive = true, guiActiveEditor = true, guiName = "Lift Gas")]
    public void changeGas()
    {
      gasIndex = (gasIndex + 1) % MAX_GAS;
      SwapResource(gasIndex);
      Events["changeGas"].guiName = "Lift Gas: " + resourceInfo[gasIndex].name;

      if (gasIndex == (int)RESOURCES.HYDROGEN)
        part.explosionPotential = 0.1f;
      else
        part.explosionPotential = 0f;

      Events["IncLift"].guiActive = (gasIndex != (int)RESOURCES.ATMOSPHERE);
      Events["IncLift"].active = (gasIndex != (int)RESOURCES.ATMOSPHERE);
      Events["DecLift"].guiActive = (gasIndex != (int)RESOURCES.ATMOSPHERE);
      Events["DecLift"].active = (gasIndex != (int)RESOURCES.ATMOSPHERE);

      Events["IncBallonet"].guiActive = (gasIndex != (int)RESOURCES.VACUUM);
      Events["IncBallonet"].active = (gasIndex != (int)RESOURCES.VACUUM);
      Events["DecBallonet"].guiActive = (gasIndex != (int)RESOURCES.VACUUM);
      Events["DecBallonet"].active = (gasIndex != (int)RESOURCES.VACUUM);
    }

    [KSPEvent(active = true, guiActive = true, guiName = "Lift+")]
    public void IncLift()
    {
      StepTargetMoles(STEP_MOLES);
    }

    [KSPEvent(active = true, guiActive = true, guiName = "Lift-")]
    public void DecLift()
    {
      StepTargetMoles(-STEP_MOLES);
    }

    /// <summary>
    /// Ballonet and Lift buttons step the same targetMoles.
    /// </summary>
    [KSPEvent(active = true, guiActive = true, guiName = "Ballonet+")]
    public void IncBallonet()
    {
      StepTargetMoles(STEP_MOLES);
    }

    [KSPEvent(active = true, guiActive = true, guiName = "Ballonet-")]
    public void DecBallonet()
    {
      StepTargetMoles(-STEP_MOLES);
    }

    // Steps this cell's target, never below 0.
    void StepTargetMoles(float moles)
    {
      targetMoles = Math.Max(targetMoles + moles, 0.0f);
    }

    /// <summary>
    /// Shared by all cells and created on first use in OnStart.
    /// </summary>
    protected static System.Random rand = null;
    /// <summary>
    /// 0 means the id has not been looked up yet; after the first lookup PumpResouce keeps it here.
    /// </summary>
    protected static int electricID = 0;

    /// <summary>
    /// Copies the library id and derives densities for one table entry; when the library lacks that
    /// name, the entry keeps its built-in values and an id of 0.
    /// </summary>
    protected static void LoadGasInfo(int Num)
    {
      PartResourceDefinition resInfo;

      resInfo = PartResourceLibrary.Instance.GetDefinition(resourceInfo[Num].name);
      if (resInfo != null)
      {
        resourceInfo[Num].Setup(resInfo);
      }
      else
        LogUtil.Log(modTag + resourceInfo[Num].name + " not found");
    }

    /// <summary>
    /// Runs once per session; resourcesLoaded stays false if the library is not ready, so a later
    /// OnStart tries again.
    /// </summary>
    static void FindResources()
    {
      if (!resourcesLoaded)
      {
        if (PartResourceLibrary.Instance == null)
          LogUtil.Log(modTag + "PartResourceLibrary.Instance == null");
        else
        {
          LoadGasInfo(ATMOSPHERE);
          // The atmosphere entry takes its id from the library but then gets fixed sea-level air
          // densities in place of the library's values.
          resourceInfo[ATMOSPHERE].KgPerM3 = 1.2d;
          resourceInfo[ATMOSPHERE].KgPerMole = 0.0289533d;
          LoadGasInfo(HYDROGEN);
          LoadGasInfo(HELIUM);

          resourcesLoaded = true;
        }
      }
    }
    /// <summary>
    /// Built-in gas data indexed by RESOURCES; each id is 0 until FindResources fills it in.
    /// </summary>
    public static ResourceInfo[] resourceInfo =
    {
      new ResourceInfo()          // Vacuum
      {
        name = "Vacuum", 
        KgPerM3 = 0, 
        KgPerMole = 0, 
        id = 0, 
        track = false
      },
      new ResourceInfo()  // IntakeAtm
      {
        name = "IntakeAtm", 
        KgPerM3 = 1.2, 
        KgPerMole = 0.0289533, 
        id = 0, 
        track = false
      },
      new ResourceInfo() 
      {
        name = "Hydrogen", 
        KgPerM3 = 0.08988, 
        KgPerMole = 0.00201588, 
        id = 0, 
        track = true
      },
      new ResourceInfo()
      {
        name = "Helium",  
        KgPerM3 = 0.1786, 
        KgPerMole = 0.0040026, 
        id = 0, 
        track = true
      }
    };

    static bool resourcesLoaded = false;
    static bool configLoaded = false;
    /// <summary>
    /// Static, so only the first OnUpdate of any cell copies gasMoles into targetMoles; later cells
    /// skip it.
    /// </summary>
    static bool Init = false;

    private static void LoadConstants()
    {
      if (!configLoaded)
      {
        configLoaded = true;
        LoadConstants();
        rand = new System.Random();
      }
      PluginConfiguration config = PluginConfiguration.CreateForType<ModuleGasCell>();
      config.load();

      liftMultiplier = config.GetValue<float>("cheatFactor", 1);
    }

    /// <summary>
    /// This cell's gas store; null until AddStorage or FixedUpdate finds or makes it.
    /// </summary>
    PartResource cellResource;
    /// <summary>
    /// Builds a RESOURCE node that starts empty with the given maximum and flow disabled, then adds
    /// it to the part.
    /// </summary>
    public static PartResource AddResource(Part p, string name, float MaxResource)
    {
      ConfigNode newResourceNode;

      newResourceNode = new ConfigNode("RESOURCE");
      newResourceNode.AddValue("name", name);
      newResourceNode.AddValue("maxAmount", MaxResource.ToString());
      newResourceNode.AddValue("amount", 0f);
      newResourceNode.AddValue("flowState", "false" );
      newResourceNode.AddValue("hideFlow", "false");

      return p.AddResource(newResourceNode);
    }

    /// <summary>
    /// The ideal gas law at 273.15 K and 1e5 Pa: 1 mol gives about 0.022711 m³, which matches
    /// M3_PER_MOLE.
    /// </summary>
    public static double molesToSTPVolume(double N)
    {
      return N * R * STANDARD_TEMP / STANDARD_PRESSURE;
    }

    public static double calcVolume(double N, double T, double P)
    {
      try
      {
        return N * R * T / P;
      }
      catch
      {
        return 0;
      }
    }

    /// <summary>
    /// Turns a standard-condition volume into moles and then into the volume those moles fill at
    /// the part's temperature and ambient pressure; for example, 1 m³ at 273.15 K and 0.5 atm gives
    /// about 1.97 m³.
    /// </summary>
    public double calcSTPVolume(double Volume)
    {
      return Volume * MOLES_PER_M3 * R * part.temperature / (part.staticPressureAtm * ATM_TO_PA);
    }

    /// <summary>
    /// Gives the stored gas's volume at ambient pressure with no envelope limit, or 0 when there is
    /// no resource.
    /// </summary>
    protected double calcUnrestrainedVolume()
    {
      if (cellResource == null)
        return 0;
      else
        return cellResource.amount * MOLES_PER_M3 * R * part.temperature / (part.staticPressureAtm * ATM_TO_PA);
    }

    /// <summary>
    /// A negative maxVolume turns off the cap; CalcPressureVolume passes -1 to get the free volume.
    /// </summary>
    public double calcVolume(double molesGas, double maxVolume)
    {
      double gasVolume = 0;
      try
      {
        gasVolume = molesGas * R * part.temperature / (part.staticPressureAtm * ATM_TO_PA);
        if ((gasVolume > maxVolume) && (maxVolume >= 0))
          gasVolume = maxVolume;
      }
      catch
      {
        gasVolume = 0;
      }
      return gasVolume;
    }

    public static double calcMoles(double P, double V, double T)
    {
      try
      {
        return P * V / (R * T);
      }
      catch
      {
        return 0;
      }
    }

    public double AmbientPressure()
    {
      return part.staticPressureAtm * ATM_TO_PA;
    }
 
    public double calcMoles(double V)
    {
      try
      {
        return part.staticPressureAtm * ATM_TO_PA * V / (R * part.temperature);
      }
      catch
      {
        return 0;
      }
    }

    /// <summary>
    /// Pressure of N moles held in the cell volume, or 0 when cellVolume is 0.01 or less; for
    /// example, 1000 mol at 288 K in 100 m³ gives about 23946 Pa.
    /// </summary>
    public double calcPressure(double N)
    {
      if (cellVolume > PUMP_CHARGE_PER_MOLE)
      {
        return N * R * part.temperature / cellVolume;
      }
      else
        return 0;
    }

    public double calcPressure(double N, double V)
    {
      if (V > PUMP_CHARGE_PER_MOLE)
      {
        return N * R * part.temperature / V;
      }
      else
        return 0;
    }

    /// <summary>
    /// Inverse of calcPressure: the moles that would give targetPressure in the cell volume at the
    /// part's temperature.
    /// </summary>
    public double calcMolesForPressure(double targetPressure)
    {
      return targetPressure * cellVolume / (R * part.temperature);
    }

    /// <summary>
    /// Removes the current resource object, adds an empty one of the new gas with a maximum of
    /// cellVolume, and then refreshes the part's resource list.
    /// </summary>
    public void SwapResource(int newResourceNum)
    {
      part.Resources.list.Remove(cellResource);

      cellResource = AddResource(part, resourceInfo[newResourceNum].name, cellVolume);

      part.Resources.UpdateList();
    }

    /// <summary>
    /// Reuses a resource loaded with the part if its maximum still equals cellVolume; otherwise it
    /// replaces it with an empty one, which drops the stored gas.
    /// </summary>
    public void AddStorage()
    {
      cellResource = part.Resources.Get(resourceInfo[gasIndex].id);   // Might exist already if just loaded

      if ((cellResource != null) && (cellResource.maxAmount != cellVolume))
      {
        // Volume changed
        part.Resources.list.Remove(cellResource);
        cellResource = null;
      }
      if (cellResource == null)
        cellResource = AddResource(part, resourceInfo[gasIndex].name, cellVolume);
    }

    /// <summary>
    /// Move gas to/from part - won't fail due to lack of resource 
    /// use up as much as available
    /// </summary>
    /// <param name="N">Moles to move</param>
    protected double MoveGas(double N)
    {
      // The request runs with this cell's flow enabled only for its duration. The granted amount
      // is added to the cell and turned back into moles, so a partial grant returns fewer moles:
      // asking for 100 mol (2.271 units) and getting 1 unit returns about 44 mol.
      double MoveVolume = N * M3_PER_MOLE;

      if (cellResource != null)
      {
        cellResource.flowState = true;
        MoveVolume = part.RequestResource(cellResource.resourceName, MoveVolume);
        cellResource.amount += MoveVolume;
        cellResource.flowState = false;
      }
      else
      {
        LogUtil.Log(modTag + "MoveGas: cellResource == null");
      }
      return MoveVolume * MOLES_PER_M3;
    }

    public int FindResourceID( string st )
    {
      PartResourceDefinition resInfo = PartResourceLibrary.Instance.GetDefinition(st);
      return resInfo.id;
    }

    /// <summary>
    /// Check that there's enough electric to Move the gas and do it,
    /// otherwise use what we can to move and return how many moles were pumped
    /// </summary>
    /// <param name="moles">Moles to pump/move</param>
    /// <returns>Moles actually pumped</returns>
    protected float PumpResouce(float moles)
    {
      // The charge is |moles| × 0.01 × fixedDeltaTime. For example, with 10 moles and a step of
      // 0.02 s it needs 0.002 EC; if only 0.001 is granted, the moles are scaled to 5. When the
      // charge is below MIN_RESOURCE, none is requested and the gas still moves.
      float Charge;
      double ElectricToUse;

      if ( electricID == 0)
      {
        electricID = FindResourceID("ElectricCharge");
        if (electricID == 0)
        {
          LogUtil.Log(modTag + "PumpResouce: EC not found");
          return 0;
        }
      }
      Charge = 0;
      ElectricToUse = Math.Abs(moles) * PUMP_CHARGE_PER_MOLE * Time.fixedDeltaTime;

      if (ElectricToUse > MIN_RESOURCE)
      {
        Charge = (float)part.RequestResource(electricID, ElectricToUse);   // Get the electricity
        if (Charge < ElectricToUse)
          moles = (float)(moles * (Charge / ElectricToUse));    // Work out how much we can move
      }
      moles = (float)MoveGas(moles);

      return moles;
    }

    /// <summary>
    /// Each physics step removes gasLeak plus pressureDifferential × 0.0001 from the amount,
    /// floored at 0: a leak of 0.05 at 1000 Pa removes 0.15. AdjustFill later removes a further
    /// gasLeak scaled by frame time.
    /// </summary>
    public void CheckLeak() 
    { 
      if (gasLeak > NOT_A_LEAK)     // Gas Leak is form gas cell rupture event
        cellResource.amount = Math.Max( cellResource.amount - ( gasLeak + pressureDifferential * 0.0001f),0);
    }

    /// <summary>
    /// Vents Time.fixedDeltaTime × ERVRate × pressureDifferential × 0.001 per step: 0.02 s, rate 10
    /// and 40000 Pa remove 8 units. It then caps the target at the current moles, unless filling is
    /// disabled.
    /// </summary>
    protected void EmergencyReliefValve()
    {
      float deltaVent;
      venting = pressureDifferential > ERVPressure * ATM_TO_PA;
 
      if (venting)
      {
        deltaVent = (float)(Time.fixedDeltaTime * ERVRate * pressureDifferential * 0.001);
        cellResource.amount = Math.Max(cellResource.amount - deltaVent, 0);
        if (targetMoles != DISABLE_TARGET_FILL)
          targetMoles = Math.Min(gasMoles, targetMoles);   // Should never go through here again until pressure drops below the safety level
      }
    }

    /// <summary>
    /// Stops adding gas at 90% of the valve pressure: about 27358 Pa with the default 0.3 atm.
    /// </summary>
    protected void OverFillProtection()   // Stopping the ERV from being too efficent
    {
      if (pressureDifferential >= ERVPressure * ATM_TO_PA * 0.9)
      {
        targetMoles = Math.Min(gasMoles, targetMoles);   // Should never go through here again until pressure drops below the safety level
        // further gas added will just fill the envelope so elevators/inflator can refill the cell
      }
    }

    /// <summary>
    /// Pumps toward targetMoles and then reapplies the leak. A gap below MIN_ADJUST snaps the
    /// target to the current moles. The fill rate is limited to maxFillRate m³/s at ambient
    /// conditions: 20 m³/s at 1 atm and 288 K is about 846 mol/s, so about 16.9 mol per 0.02 s
    /// step.
    /// </summary>
    protected void AdjustFill()
    {
      float deltaFill;

      if (cellResource == null) 
      {
        LogUtil.Log(modTag + "AdjustFill: cellResource == null");
        return; 
      }

      if (targetMoles != DISABLE_TARGET_FILL)
      {
        deltaFill = targetMoles - gasMoles;

        if (Math.Abs(deltaFill) < MIN_ADJUST)
        {
          targetMoles = gasMoles;
        }
        else
        {
          if (gasMoles + deltaFill < 0)
            deltaFill = -gasMoles;
          
          // The temperature test keeps the rate conversion from dividing by zero.
          if (part.temperature > PUMP_CHARGE_PER_MOLE)
            maxFillRateMoles = (float)(part.staticPressureAtm * ATM_TO_PA * maxFillRate / (R * part.temperature));

          deltaFill = Mathf.Clamp(deltaFill, -maxFillRateMoles, maxFillRateMoles);

          deltaFill *= Time.fixedDeltaTime;

          deltaFill = PumpResouce(deltaFill);
        }
      }
      // gasMoles is taken again from the resource so that it includes both the pump and the leak.
      cellResource.amount = Math.Max(cellResource.amount - gasLeak * Time.deltaTime, 0);
      gasMoles = (float)(cellResource.amount * MOLES_PER_M3);
    }

    /// <summary>
    /// The caller passes its gasLeak and targetMoles fields by reference, and this parameter hides
    /// the field of the same name. A burst can start only with gas present and pressure above
    /// maxPressure. Its chance per step is dt × 1e-5 × pd² × 2e-6: at 60000 Pa and 0.02 s that is
    /// 0.00144. It starts a leak of pd × 0.0003 to 0.0005 (18 to 30 at 60000 Pa) and disables
    /// filling.
    /// </summary>
    protected void CheckRupture(ref float gasLeak, ref float targetFill, float moles )
    {
      double BurstProbabillity;
      float timeWarp;

      timeWarp = Time.fixedDeltaTime;

      BurstProbabillity = pressureDifferential * pressureDifferential * 2e-06;

      if ( (moles > ModuleGasCell.PUMP_CHARGE_PER_MOLE) && 
           (pressureDifferential >  maxPressure * ModuleGasCell.ATM_TO_PA) )     // Buildup initiate rupture
      {
        if ((gasLeak <= NOT_A_LEAK) && (rand.NextDouble() < timeWarp * 0.00001 * BurstProbabillity))
        {
          gasLeak = pressureDifferential * (float)(0.0003 + (rand.NextDouble() * 0.0002));
          targetFill = DISABLE_TARGET_FILL;
        }
      }
      if (gasLeak > NOT_A_LEAK)         // Rupture propagation
        gasLeak += (float)(0.0001 * (rand.NextDouble() * BurstProbabillity * timeWarp));
    }

    /// <summary>
    /// When the free gas volume exceeds the cell, the pressure comes from the moles squeezed into
    /// cellVolume, measured against ambient; otherwise the envelope is slack and the differential
    /// is 0.
    /// </summary>
    public virtual void CalcPressureVolume()
    {
      float gasPressure = 0;

      gasMoles = (float)(cellResource.amount * MOLES_PER_M3);
      gasVolume = (float)this.calcVolume(gasMoles, -1);

      if (gasVolume > cellVolume)
      {
        gasVolume = cellVolume;
        gasPressure = (float)calcPressure(gasMoles);
        pressureDifferential = (float)(gasPressure - part.staticPressureAtm * ATM_TO_PA);
      }
      else
      {
        gasPressure = (float)part.staticPressureAtm * ATM_TO_PA;
        pressureDifferential = 0;
      }
    }

    public override void OnStart(StartState state)
    {
      base.OnStart(state);

      // Not allowed a 0 gas cell
      if (cellVolume <= PUMP_CHARGE_PER_MOLE)
        cellVolume = MIN_ADJUST;

      liftMultiplier = AerostatScenario.LiftMultiplier;

      if (rand == null)
        rand = new System.Random();

      // Must run before AddStorage, which looks up the resource by the table's id and name.
      if (!resourcesLoaded)
        FindResources();

      AddStorage();
    }

    public override void OnUpdate()
    {
      base.OnUpdate();

      if (!Init)
      {
        targetMoles = gasMoles;
        Init = true;
      }
    }

    /// <summary>
    /// When no resource is linked, it tries to relink to one already on the part. In flight the
    /// order is leak first, then the steps that need over-pressure, then AdjustFill, which brings
    /// gasMoles up to date.
    /// </summary>
    public void FixedUpdate()
    {
      if (cellResource == null)
      {
        cellResource = part.Resources.Get(resourceInfo[gasIndex].id);
        if (cellResource == null)
        {
          LogUtil.Log(modTag + "FixedUpdate cellResource == null");
          return;
        }
      }
      if (HighLogic.LoadedSceneIsFlight)
      {
        //Check for a leak in the gas cell
        CheckLeak();
        if (pressureDifferential > 0)
        {
          EmergencyReliefValve();
          OverFillProtection();
          CheckRupture(ref gasLeak, ref targetMoles, gasMoles);
        }
        AdjustFill();
      }
    }
  }
}
