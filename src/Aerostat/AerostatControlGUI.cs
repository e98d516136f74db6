/*
 * Draws a draggable window titled "AeroStat" that shows envelope readings pushed in from outside.
 * Callers hand values to the SetDisplay and SetParams methods, which only store them in fields and
 * in the cellParams array. Nothing is drawn until guiVisible turns true, which queues OnDraw. Each
 * OnDraw pass rebuilds the styles, applies the game skin, and runs windowFunc through
 * GUILayout.Window. windowFunc draws a column of readouts and then three columns of controls,
 * placing them with the shared top and left cursor fields.
 */
namespace Aerostat
{
  class AerostatControlGUI : UnityEngine.MonoBehaviour
  {
    /// <summary>
    /// Post-draw queue slot; add and remove must use the same slot so that the remove matches the
    /// earlier add.
    /// </summary>
    const int queueSpot = 6;
    const int WINDOW_WIDTH = 400;
    const int WINDOW_HEIGHT = 200;
    /// <summary>
    /// Row pitch in pixels: AddLabel and each control step move top down by this much, and it is
    /// also passed as the label height.
    /// </summary>
    const int deltaTop = 15;
    /// <summary>
    /// Column pitch: the width of the readout labels and the gap between control columns, so the
    /// three control columns start at x = 100, 200 and 300.
    /// </summary>
    const int deltaLeft = 100;

    /// <summary>
    /// Layout cursor shared by AddLabel and windowFunc; windowFunc resets it at the start of every
    /// pass, so stale values never carry over.
    /// </summary>
    int top;
    int left;
    int windowID;

    /// <summary>
    /// Top 17-pixel strip of the window, in window-local coordinates, which acts as the drag
    /// handle.
    /// </summary>
    UnityEngine.Rect dragRect = new UnityEngine.Rect(0, 0, WINDOW_WIDTH, 17);
    /// <summary>
    /// Overwritten with GUILayout.Window's result on every pass, which is how a drag made in one
    /// pass is kept in the next.
    /// </summary>
    UnityEngine.Rect windowRect = new UnityEngine.Rect(10, 10, WINDOW_WIDTH, WINDOW_HEIGHT);
    UnityEngine.GUIStyle labelStyle;
    UnityEngine.GUIStyle buttonStyle;
    UnityEngine.GUIStyle toggleStyle;

    float totalBouyancy;
    float trim;
    float rate;
    float altitude;

    /// <summary>
    /// Setting this true registers OnDraw at queueSpot once; setting it false unregisters it.
    /// </summary>
    public bool guiVisible
    {
      get
      {
        return _GUIVisible;
      }
      set
      {
        // Skipping a repeated value keeps OnDraw from being queued twice, or removed when it was
        // never added.
        if (_GUIVisible == value) { return; }
        _GUIVisible = value;
        if (_GUIVisible)
        {
          UnityEngine.Debug.Log("RenderingManager add");
          RenderingManager.AddToPostDrawQueue(queueSpot, OnDraw);
        }
        else
        {
          UnityEngine.Debug.Log("RenderingManager remove");
          RenderingManager.RemoveFromPostDrawQueue(queueSpot, OnDraw);
        }
      }
    }

    void Start()
    {
       // Window id drawn at random so that it is unlikely to clash with the ids of other windows
       // in the same GUI pass.
       windowID = new System.Random().Next();
    }

    /// <summary>
    /// Replaces the referenced style with a new copy of the current skin's label style and then
    /// applies the given settings; the button and toggle styles start from the label style as well.
    /// </summary>
    void InitStyle( ref UnityEngine.GUIStyle style, UnityEngine.TextAnchor align, bool strechWidth, 
      UnityEngine.Color color, UnityEngine.FontStyle fontStyle, int fontSize )
    {
      style = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);

      style.alignment = align;
      style.stretchWidth = strechWidth;
      style.normal.textColor = color;
      style.fontStyle = fontStyle;
      style.fontSize = fontSize;
    }
    /// <summary>
    /// Runs every GUI pass; the window opens at (10,10) and stays where it is dragged.
    /// </summary>
    void OnDraw()
    { 
      int fontSize = 12;
      // Drawn only while visible.
      if (!_GUIVisible) return;

      InitStyle( ref labelStyle, UnityEngine.TextAnchor.MiddleLeft, true, UnityEngine.Color.yellow, UnityEngine.FontStyle.Bold, fontSize );
      InitStyle( ref buttonStyle, UnityEngine.TextAnchor.MiddleCenter, true, UnityEngine.Color.yellow, UnityEngine.FontStyle.Normal, fontSize );
      InitStyle( ref toggleStyle, UnityEngine.TextAnchor.MiddleLeft, true, UnityEngine.Color.yellow, UnityEngine.FontStyle.Normal, fontSize );

      // Setting the font sizes writes into the skin object that HighLogic.Skin refers to, so any
      // other window drawn with that skin also gets 12-point text.
      UnityEngine.GUI.skin = HighLogic.Skin;
      UnityEngine.GUI.skin.button.fontSize  = fontSize; 
      UnityEngine.GUI.skin.toggle.fontSize  = fontSize;
      UnityEngine.GUI.skin.textField.fontSize = fontSize;
      UnityEngine.GUI.skin.textArea.fontSize  = fontSize;
      
      // GUILayout.Window calls windowFunc with windowID; the rectangle it returns holds any drag
      // made this pass.
      windowRect = UnityEngine.GUILayout.Window(windowID, windowRect, windowFunc, "AeroStat");
    }

    /// <summary>
    /// These setters only store the value; the window shows it on its next GUI pass.
    /// </summary>
    public void SetDisplayBouyancy(float newTotalBouyancy)
    {
      totalBouyancy = newTotalBouyancy;
    }

    public void SetDisplayTrim(float newTrim)
    {
      trim = newTrim;
    }

    public void SetDisplayRate(float newRate)
    {
      rate = newRate;
    }

    public void SetDisplayAltitude(float newAltitude)
    {
      altitude = newAltitude;
    }

    public void SetDisplayPressure(int envIndex, float value)
    {
    }

    public void SetDisplayRuptured(int envIndex, bool value)
    {
    }

    public void SetDisplayFill(int envIndex, float value)
    {
    }

    /// <summary>
    /// envIndex must be below the count last given to ChangeCellCount.
    /// </summary>
    public void SetDisplayVolume(int envIndex, float value)
    {
      Params[envIndex].volume = value;
    }

    /// <summary>
    /// Replaces Params with a new zeroed array of newCount entries, so every stored reading, volume
    /// included, starts again from zero.
    /// </summary>
    public void ChangeCellCount(int newCount)
    {
      Params = new cellParams[newCount];
    }
    /// <summary>
    /// Readings for one cell; because it is a struct, the setters write its fields in place through
    /// the array index.
    /// </summary>
    struct cellParams
    {
      public float pressure;
      public float fill;
      public float volume;
      public bool ruptured;
      public bool venting;
    }
    /// <summary>
    /// Starts with one zeroed entry, so the Params[0].volume read in windowFunc has a slot before
    /// ChangeCellCount runs.
    /// </summary>
    cellParams[] Params = new cellParams[1];

    public void SetParams(int index, float Pressure, float Fill, bool Ruptured, bool Venting)
    {
      // An index past the end of the array is dropped without error.
      if (index < Params.Length)
      {
        Params[index].pressure = Pressure;
        Params[index].fill = Fill;
        Params[index].ruptured = Ruptured;
        Params[index].venting = Venting;
      }
    }

    /// <summary>
    /// Copies each ModuleAerostat's first gas cell into the slot with the same index, so
    /// cells.Count must not exceed Params.Length. Fill is the gas volume over the cell volume; for
    /// example, 30 m³ of gas in a 40 m³ cell gives 0.75. Volume is left untouched here.
    /// </summary>
    public void SetParams( System.Collections.Generic.List<ModuleAerostat> cells )
    {
      for (int i = 0; i < cells.Count; i++ )  
      {
        Params[i].pressure = cells[i].gasCells[0].pressureDifferential;
        Params[i].fill     = cells[i].gasCells[0].gasVolume / cells[i].gasCells[0].cellVolume;
        // A leak at or below NOT_A_LEAK counts as intact.
        Params[i].ruptured = cells[i].gasCells[0].gasLeak > ModuleGasCell.NOT_A_LEAK;
        Params[i].venting  = cells[i].gasCells[0].venting;      
      }
    }
    /// <summary>
    /// Starts false, so nothing is queued until guiVisible is first set true.
    /// </summary>
    bool _GUIVisible = false;

    /// <summary>
    /// Draws at the cursor and moves top down one row while leaving left as it is; with top
    /// starting at 15, the five readouts land at y = 15, 30, 45, 60 and 75.
    /// </summary>
    void AddLabel(string lbl, int width, int height = 15 )
    {
      UnityEngine.GUI.Label(new UnityEngine.Rect(left, top, width, height), lbl, labelStyle);
      top += deltaTop;
    }
    void windowFunc(int ID)
    {
      int cell;
      // x position of the close button, 24 px in from the right edge: 376 for the 400-px window.
      int fillX = (int)(windowRect.width - 24); 
      float slider = 0;
      int toolbar = -1;
      string[] toolbarStr = {"-", "+"};
      bool altHold = true;
      string txtFld = "0";

      UnityEngine.Debug.Log("RenderingManager X");
      if (UnityEngine.GUI.Button(new UnityEngine.Rect(fillX, 8, 17, 17), "X"))
      {
        // Going through the property also removes OnDraw from the post-draw queue.
        guiVisible = false;
      }

      left = 5;
      top = deltaTop;
      AddLabel(" Vol " + Params[0].volume.ToString("F0") + " m³", deltaLeft, deltaTop );
      AddLabel("Bouy " + totalBouyancy.ToString("F3") + " KN", deltaLeft, deltaTop );
      // Shows a sign on nonzero values and rounds to whole degrees: 2.6 shows as "+3", -0.6 as
      // "-1", 0 as "0".
      AddLabel("Trim " + trim.ToString("+0;-0;0") + "°", deltaLeft, deltaTop );
      // Three decimals with a sign: -0.25 shows as "-0.250".
      AddLabel("Rate " + rate.ToString("+0.000;-0.000;0.000") + " m/s", deltaLeft, deltaTop );
      AddLabel(" Alt " + altitude.ToString("F0") + " m", deltaLeft, deltaTop );


      // Controls begin in the column to the right of the readouts.
      left = deltaLeft;



      for (cell = 0; cell < 3; cell++)
      {
        top = deltaTop;

        // The x position adds top, which is 15 at this point, so the first slider sits at x = 115.
        // Its top end stands for 1 and its bottom end for 0.
        slider = UnityEngine.GUI.VerticalSlider(new UnityEngine.Rect(left + top, 25, 25, 150), slider, 1f, 0f);
        top += deltaTop;

        toolbar = UnityEngine.GUI.Toolbar(new UnityEngine.Rect(left, top, 50, 25), toolbar, toolbarStr);
        top += deltaTop;

        altHold = UnityEngine.GUI.Toggle( new UnityEngine.Rect(left, top, 50, 25), altHold, "Alt Hold");
        top += deltaTop;

        // Uses a fixed y of 50 and an x offset of 60, so it ignores the top cursor.
        txtFld = UnityEngine.GUI.TextField(new UnityEngine.Rect(left + 60, 50, 40, 25), txtFld);
        top += deltaTop;

        if (UnityEngine.GUI.RepeatButton(new UnityEngine.Rect(left, top, 50, 25),"+"))
        { }
        top += deltaTop;

        if (UnityEngine.GUI.Button(new UnityEngine.Rect(left, top, 40, 25), "Button"))
        { }
        top += deltaTop;
        left += deltaLeft;
      }

      // Called after the controls so that they take clicks first; only the top strip starts a
      // drag.
      UnityEngine.GUI.DragWindow(dragRect);
    }
  }
}
