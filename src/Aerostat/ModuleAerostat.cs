/*
 * Models a gas-filled envelope part: in flight, each physics tick it shares out pressure and
 * volume among the part's gas cells and then pushes the part upward with the resulting buoyant
 * force. OnStart gathers the ModuleGasCell modules on the same part and records the unscaled mass,
 * mesh vertices, collider vertices and per-unit volume. Rescale later multiplies those recorded
 * values by scaleDiameter and scaleLength. RecalcPressure must run before AddLift in each tick,
 * because AddLift sums the gasVolume values that RecalcPressure writes. Right-click events pick a
 * cell and raise or lower its targetMoles by a step that can grow or shrink tenfold, and Pressure
 * reports the highest lift-cell pressure differential to the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aerostat
{
    public class ModuleAerostat : PartModule
    {
        private static string modTag = "[Aerostat] ";
        private List<MeshFilter> MFL = new List<MeshFilter>();
        private List<Transform> TFL = new List<Transform>();
        private List<Component> CL = new List<Component>();
        /// <summary>
        /// Rescale treats the MeshFilter at index 0 of MFL as the visible mesh and the one at index
        /// 1 as the collider mesh, so the part's model must yield at least two MeshFilters.
        /// </summary>
        private static int meshIndex = 0;
        private static int colliderIndex = 1;
        /// <summary>
        /// Vertex copies are taken once in OnStart, and Rescale always scales from them, so
        /// repeated rescaling does not compound.
        /// </summary>
        Vector3[] originalMesh;
        Vector3[] originalCollider;
        Vector3[] modVerts;
        /// <summary>
        /// Holds the summed gas-cell volume divided by d²·L at start, which is the volume at scale
        /// 1; for example, 400 m3 at diameter 2 and length 1 stores 100.
        /// </summary>
        private float originalVolume = 1.0f;
        /// <summary>
        /// Part mass is captured in OnStart, before any rescale.
        /// </summary>
        float originalMass = 0.0f;
        Vector3 originalScale = new Vector3(1.0f, 1.0f, 1.0f);
        /// <summary>
        /// These hold the last scale values seen by the editor branch of FixedUpdate.
        /// </summary>
        private float oldScaleLength = 1.0f;
        private float oldScaleDiameter;
        /// <summary>
        /// Moles added or removed by one Lift+ or Lift- click; StepUp and StepDown multiply it by
        /// 10 and 0.1, so 1000 becomes 10000 and then 1000 again.
        /// </summary>
        public float stepMoles = 1000.0f;
        /// <summary>
        /// Index into gasCells of the cell that the Lift events act on.
        /// </summary>
        public int gasCellIndex = 0;
        /// <summary>
        /// RecalcPressure recomputes these every flight tick; totalVolume ends as the lift-cell
        /// volume left after full ballonets are subtracted, and the controller reads it.
        /// </summary>
        public float totalVolume = 0.0f;
        public float liftVolume = 0.0f;
        public float balloonetVolume = 0.0f;
        public float currentGasVolume = 0.0f;

        /// <summary>
        /// Filled in OnStart. gasCells[0] also supplies the pressure and ambient-pressure
        /// calculations in RecalcPressure, so that method needs at least one cell.
        /// </summary>
        public List<ModuleGasCell> gasCells = new List<ModuleGasCell>();

        [KSPField(isPersistant = true)]
        public float defaultLength = 5.0f;
        [KSPField(isPersistant = true)]
        public float defaultDiameter = 5.0f;

        public Boolean ridgid = true;

        /// <summary>
        /// Net buoyant force from the last AddLift call; it is shown in flight and summed by the
        /// controller into CurLift.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "Lift", guiUnits = " KN", guiFormat = "F1")]
        public float lift = 0.0f;

        public float d1 = 0.0f;
        public float d2 = 0.0f;
        public float d3 = 0.0f;
        public float d4 = 0.0f;
        public float d5 = 0.0f;
        public float d6 = 0.0f;
        public float scaleLength = 1.0f;
        public float scaleDiameter = 1.0f;

        /// <summary>
        /// Cycles through the cells, wrapping from the last back to index 0, and relabels the
        /// button with the selected cell's name.
        /// </summary>
        [KSPEvent(active = true, guiActive = true, guiActiveEditor = true, guiName = "Cell")]
        public void CellIndexEvent()
        {
            gasCellIndex++;
            if (gasCellIndex >= gasCells.Count)
                gasCellIndex = 0;
            Events["CellIndexEvent"].guiName = gasCells[gasCellIndex].cellName;
        }

        [KSPEvent(active = true, guiActive = true, guiName = "Step+")]
        public void StepUp()
        {
            stepMoles *= 10.0f;
            Events["StepUp"].guiName = "Step+ (" + stepMoles.ToString("F0") + ")";
        }

        [KSPEvent(active = true, guiActive = true, guiName = "Step-")]
        public void StepDown()
        {
            stepMoles *= 0.1f;
            Events["StepUp"].guiName = "Step+ (" + stepMoles.ToString("F0") + ")";
        }

        [KSPEvent(active = true, guiActive = true, guiName = "Lift+", name = "Up")]
        public void IncLift()
        {
            try
            {
                gasCells[gasCellIndex].targetMoles += stepMoles;
            }
            catch { /* can't do anything, the cell isn't 'started yet' */  }
        }

        [KSPEvent(active = true, guiActive = true, guiName = "Lift-", name = "Down")]
        public void DecLift()
        {
            try
            {
                gasCells[gasCellIndex].targetMoles -= stepMoles;
                // The clamp makes a step larger than the remaining target leave 0 instead of a
                // negative count; for example, 500 minus 1000 gives 0.
                if (gasCells[gasCellIndex].targetMoles < 0.0f)
                    gasCells[gasCellIndex].targetMoles = 0.0f;
            }
            catch { /* can't do anything, the cell isn't 'started yet' */  }
        }


        /// <summary>
        /// Returns the highest pressureDifferential among lift cells and ignores ballonets; since p
        /// starts at 0, the result is 0 when there are no lift cells or none is positive.
        /// </summary>
        public float Pressure()
        {
            float p = 0;

            for (int j = 0; j < gasCells.Count; j++)
            {
                if (gasCells[j].liftCell)
                {
                    if (gasCells[j].pressureDifferential > p)
                        p = gasCells[j].pressureDifferential;
                }
            }
            return p;
        }




        /// <summary>
        /// Marks every open part action window that shows this part as dirty, so its fields are
        /// redrawn with the new values.
        /// </summary>
        public void RefreshRightClickWindow(Part part)
        {
            UIPartActionWindow[] windows = UIPartActionWindow.FindObjectsOfType<UIPartActionWindow>();
            for (int i = 0; i < windows.Length; i++)
            {
                if (windows[i].part == part)
                {
                    windows[i].displayDirty = true;
                }
            }
        }

        /// <summary>
        /// Scales the part's first child transform and flags both transforms as changed.
        /// </summary>
        protected void ReSizePart(Vector3 newSize)
        {
            Transform subTransform = part.transform.GetChild(0);
            subTransform.localScale = newSize;
            subTransform.hasChanged = true;
            part.transform.hasChanged = true;
        }

        /// <summary>
        /// Does nothing until the part has a rigidbody. Gas mass is each cell's moles times the
        /// molar mass of the resource at its gasIndex, and volume sums the gasVolume values written
        /// by RecalcPressure.
        /// </summary>
        protected void AddLift()
        {
            if (part.rigidbody != null)
            {
                double totalCellVolume = 0.0f;
                double totalGasMass = 0.0f;

                for (int j = 0; j < gasCells.Count; j++)
                {
                    totalCellVolume += gasCells[j].gasVolume;
                    totalGasMass += gasCells[j].gasMoles * ModuleGasCell.resourceInfo[gasCells[j].gasIndex].KgPerMole;
                }

                // Applying the force at the centre of mass moves the part without adding torque.
                Vector3 pos = part.rigidbody.worldCenterOfMass;
 
                // Lift is displaced air mass minus gas mass, times local gravity, in kN: 1000 m3 at
                // 1.2 kg/m3 with 100 kg of gas under 9.81 m/s2 gives 10.791.
                lift = (float)((
                    totalCellVolume * part.atmDensity -
                    totalGasMass) * FlightGlobals.getGeeForceAtPosition(pos).magnitude * 0.001);

                // The force, in kN like the part masses in tonnes, is the lift along the vessel's
                // up axis.
                Vector3 l = (Vector3)(vessel.upAxis * lift);

                part.rigidbody.AddForceAtPosition(l, pos, ForceMode.Force);
            }
        }

        /// <summary>
        /// Makes every drag cube a box of diameter by diameter by length: all areas take the
        /// diameter and all depths take the length. The drag system is then forced to recompute;
        /// diameter 2 and length 3 give Size (2, 2, 3), areas 2 and depths 3.
        /// </summary>
        protected void UpdateDragCubes()
        {
            foreach (DragCube dragCube in part.DragCubes.Cubes)
            {
                Vector3 size = new Vector3();
                size.x = size.y = scaleDiameter;
                size.z = scaleLength;
                dragCube.Size = size;
                for (int i = 0; i < dragCube.Area.Length; i++)
                {
                    dragCube.Area[i] = size.y;
                }
                for (int i = 0; i < dragCube.Depth.Length; i++)
                {
                    dragCube.Depth[i] = size.z;
                }
            }
            part.DragCubes.ForceUpdate(true, true, false);
        }

        /// <summary>
        /// Rebuilds the part from the values captured in OnStart. Mass grows with diameter times
        /// length, and mesh and collider vertices stretch x and z by diameter and y by length. Drag
        /// cubes are redone, and every gas cell gets originalVolume·d²·L before AddStorage; for
        /// example, originalVolume 100 at diameter 2 and length 3 gives 1200.
        /// </summary>
        private void Rescale()
        {
            part.mass = originalMass * scaleDiameter * scaleLength;

            // mesh.vertices returns a copy, so the edited array must be assigned back for the mesh
            // to change.
            modVerts = MFL[meshIndex].mesh.vertices;
            for (int j = 0; j < modVerts.GetLength(0); j++)
            {
                modVerts[j].x = originalMesh[j].x * scaleDiameter;
                modVerts[j].y = originalMesh[j].y * scaleLength;
                modVerts[j].z = originalMesh[j].z * scaleDiameter;
            }
            MFL[meshIndex].mesh.vertices = modVerts;

            modVerts = MFL[colliderIndex].mesh.vertices;
            for (int j = 0; j < modVerts.GetLength(0); j++)
            {
                modVerts[j].x = originalCollider[j].x * scaleDiameter;
                modVerts[j].y = originalCollider[j].y * scaleLength;
                modVerts[j].z = originalCollider[j].z * scaleDiameter;
            }
            MFL[colliderIndex].mesh.vertices = modVerts;

            UpdateDragCubes();

            for (int j = 0; j < gasCells.Count; j++)
            {
                gasCells[j].cellVolume = originalVolume * scaleDiameter * scaleDiameter * scaleLength;
                gasCells[j].AddStorage();
            }

            RefreshRightClickWindow(part);
        }

        /// <summary>
        /// Finds one shared pressure for the envelope's gas, starting by spreading all moles over
        /// the non-leaking lift-cell volume. It then pins each ballonet whose gas would need more
        /// than its cell volume at that pressure, removes that ballonet's volume and moles from the
        /// shared pool, and recomputes. Each repeat pins at least one more ballonet, so two
        /// ballonets need at most three passes; unpinned cells then get their volume and
        /// differential at the final pressure.
        /// </summary>
        protected void RecalcPressure()
        {
            Boolean reorg = false;
            totalVolume = 0.0f;
            liftVolume = 0.0f;
            balloonetVolume = 0.0f;
            float currentGasMoles = 0.0f;

            // Sum total volumes and zero out gas volumes.
            for (int j = 0; j < gasCells.Count; j++)
            {
                if (gasCells[j].liftCell)
                {
                    if (gasCells[j].gasLeak <= ModuleGasCell.NOT_A_LEAK)
                    {
                        totalVolume += gasCells[j].cellVolume;
                        liftVolume += gasCells[j].cellVolume;
                    }
                }
                else
                    balloonetVolume += gasCells[j].cellVolume;

                // Resetting here makes every cell be reconsidered, so a ballonet stays pinned only
                // if it overflows again this tick.
                gasCells[j].gasVolume = 0.0f;
                currentGasMoles += gasCells[j].gasMoles;
                gasCells[j].volumeSet = false;
            }

            // Calc What the pressure is for the total gas volume
            double pScratch = gasCells[0].calcPressure(currentGasMoles, totalVolume);
            // Pressure is never taken below ambient, so a slack envelope sits at ambient with zero
            // differential.
            if (pScratch < gasCells[0].AmbientPressure())
                pScratch = gasCells[0].AmbientPressure();
            do
            {
                // Stays true unless this pass pins a new ballonet, and only a pass with no new
                // pins ends the loop.
                reorg = true;
                for (int j = 0; j < gasCells.Count; j++)
                {
                    if (!gasCells[j].volumeSet)
                    {
                        // Calculate what the volume should be given the current pressure (pScratch) and the gas in the cell.
                        float volume = (float)ModuleGasCell.calcVolume(gasCells[j].gasMoles, part.temperature, pScratch);

                        // Now if the volume is too large...
                        if (!gasCells[j].liftCell && volume >= gasCells[j].cellVolume)
                        {
                            // ...then the cell is 'full'
                            reorg = false;
                            gasCells[j].volumeSet = true;
                            gasCells[j].gasVolume = gasCells[j].cellVolume;
                            // A pinned ballonet's differential comes from its own moles in its own
                            // volume, clamped at 0.
                            gasCells[j].pressureDifferential = Math.Max(0.0f, (float)(gasCells[j].calcPressure(gasCells[j].gasMoles, gasCells[j].cellVolume) - gasCells[j].AmbientPressure()));
                        }
                    }
                }
                totalVolume = 0.0f;
                currentGasMoles = 0.0f;
                for (int j = 0; j < gasCells.Count; j++)
                {
                    if (gasCells[j].liftCell)
                    {
                        totalVolume += gasCells[j].cellVolume;
                        currentGasMoles += gasCells[j].gasMoles;
                    }
                    else
                    {
                        // A pinned ballonet's volume leaves the shared space and its moles leave
                        // the shared pool; an unpinned ballonet adds its moles to the lift gas's.
                        if (gasCells[j].gasVolume >= gasCells[j].cellVolume)
                            totalVolume -= gasCells[j].cellVolume;
                        else
                            currentGasMoles += gasCells[j].gasMoles;
                    }
                }
                pScratch = gasCells[0].calcPressure(currentGasMoles, totalVolume);
                if (pScratch < gasCells[0].AmbientPressure())
                    pScratch = gasCells[0].AmbientPressure();
            } while (!reorg); // do this as many times as needed...

            // Every unpinned cell, including every lift cell, shares this one differential and
            // gets its volume at the final pressure.
            float maxDP = (float)Math.Max(0.0, pScratch - gasCells[0].AmbientPressure());
            for (int j = 0; j < gasCells.Count; j++)
            {
                if (gasCells[j].gasVolume < gasCells[j].cellVolume)
                {
                    gasCells[j].gasVolume = (float)ModuleGasCell.calcVolume(gasCells[j].gasMoles, part.temperature, pScratch);
                    gasCells[j].pressureDifferential = maxDP;
                }
            }
        }

       /*
        * This is 'required' for a part module
        * This part gets called when the part is 'started', like when it's placed or when the simulation starts
        */
        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            // Find the gas cells on our part.
            originalVolume = 0.0f;

            // Gas cells are matched by module name; their volumes are summed and then divided by
            // the current scale cube, so originalVolume describes scale 1.
            for (int i = 0; i < part.Modules.Count; i++)
            {
                if (part.Modules[i].moduleName == "ModuleGasCell")
                {
                    gasCells.Add((ModuleGasCell)part.Modules[i]);
                    originalVolume += ((ModuleGasCell)part.Modules[i]).cellVolume;
                }
            }
            originalVolume = originalVolume / (scaleDiameter * scaleDiameter * scaleLength);

            // These originals must be captured before any Rescale, which always scales from them.
            originalMass = part.mass;
            part.GetComponentsInChildren<MeshFilter>(MFL);
            originalMesh = MFL[meshIndex].mesh.vertices;
            originalCollider = MFL[colliderIndex].mesh.vertices;
            part.GetComponentsInChildren<Transform>(TFL);
            originalScale = part.transform.GetChild(0).localScale;
        }

        /// <summary>
        /// In flight, pressure comes before lift because AddLift reads the gas volumes that
        /// RecalcPressure sets. In the editor, it only records changed scale values.
        /// </summary>
        public void FixedUpdate()
        {
            if (HighLogic.LoadedSceneIsFlight)
            {
                RecalcPressure();
                AddLift();
            }
            else if (HighLogic.LoadedSceneIsEditor)
            {
                if (oldScaleLength != scaleLength || oldScaleDiameter != scaleDiameter)
                {
                    oldScaleLength = scaleLength;
                    oldScaleDiameter = scaleDiameter;
                }
            }
        }
    }
}
