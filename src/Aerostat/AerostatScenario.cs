/*
 * Keeps one game-wide lift multiplier in a static field and stores it in the save. The scenario is
 * added to every game in the flight and space-center scenes. OnLoad reads the value or resets it
 * to 1, OnSave writes it, and ModuleGasCell.OnStart copies it.
 */
using UnityEngine;
using KSP;
using FinePrint.Utilities;


namespace Aerostat
{
  [KSPScenario(ScenarioCreationOptions.AddToAllGames, new GameScenes[]
    {
      GameScenes.FLIGHT,
      GameScenes.SPACECENTER
    })]
    class AerostatScenario : ScenarioModule
    {

        public static float LiftMultiplier
        {
            get
            {
                return liftMultiplier;
            }
            set
            {
                if (liftMultiplier == value) { return; }
                liftMultiplier = value;
            }
        }

        public override void OnLoad(ConfigNode gameNode) 
        {
            base.OnLoad(gameNode);

            // The field is static, so a save without the key resets it to 1 instead of keeping the
            // last game's value.
            if (gameNode.HasValue("liftMultiplier"))
            {
                // float.Parse uses the current culture and throws on text it cannot parse.
                liftMultiplier = float.Parse(gameNode.GetValue("liftMultiplier"));
            }
            else
                liftMultiplier = 1f;
        }

        private static float liftMultiplier = 1f;

        public override void OnSave(ConfigNode gameNode)
        {
            base.OnSave(gameNode);
            gameNode.AddValue("liftMultiplier", liftMultiplier.ToString());
        }

    }


}
