/*
 * Holds the client's user options and key bindings and saves them as a versioned binary file.
 * WriteToFile writes format version 16, then the general fields in a fixed order, then
 * ControlSettings.Serialize. ReadFromFile reads the version first and reads only the fields that
 * version contains, so fields absent from older files keep their constructor defaults. A missing
 * file also leaves every default in place.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon.ProjectData;
using System.IO;
using NuclearWinter;
using NuclearWinter.Windows.Forms;
using CraftStudioCommon;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.Input;
using CraftStudioCommon.Serialization;

namespace CraftStudio
{
  /// <summary>
  /// Defaults for the camera and transform letters go through USEnglishToLocal, while the pen,
  /// eraser, selection, layer, fill and playback keys use Keys values directly.
  /// </summary>
  class ControlSettings
  {
    public Keys CameraForwardKey;
    public Keys CameraBackwardKey;
    public Keys CameraLeftKey;
    public Keys CameraRightKey;
    public Keys CameraUpKey;
    public Keys CameraDownKey;
    public Keys CameraFocusKey;
    public Boolean DisableMouseCapture;

    public Keys PositionKey;
    public Keys OrientationKey;
    public Keys BlockSizeKey;
    public Keys PivotOffsetKey;
    public Keys StretchKey;

    public Keys PenKey;
    public Keys EraserKey;
    public Keys RectangleSelectionKey;
    public Keys MoveLayerKey;
    public Keys FillKey;

    public Keys TogglePlayback;
    public Keys ToggleKeyframe;

    public ShortcutKey ShortcutKeySetting;

    public ControlSettings()
    {
      CameraForwardKey = Keys.W.USEnglishToLocal();
      CameraBackwardKey = Keys.S.USEnglishToLocal();
      CameraLeftKey = Keys.A.USEnglishToLocal();
      CameraRightKey = Keys.D.USEnglishToLocal();
      CameraUpKey = Keys.Space;
      CameraDownKey = Keys.LeftShift;
      CameraFocusKey = Keys.F.USEnglishToLocal();
      DisableMouseCapture = false;

      PositionKey = Keys.Z.USEnglishToLocal();
      OrientationKey = Keys.X.USEnglishToLocal();
      BlockSizeKey = Keys.C.USEnglishToLocal();
      PivotOffsetKey = Keys.V.USEnglishToLocal();
      StretchKey = Keys.B.USEnglishToLocal();

      PenKey = Keys.N;
      EraserKey = Keys.E;
      RectangleSelectionKey = Keys.R;
      MoveLayerKey = Keys.M;
      FillKey = Keys.B;

      TogglePlayback = Keys.P;
      ToggleKeyframe = Keys.I;

      ShortcutKeySetting = ShortcutKey.CommandOrControl;
    }

    /// <summary>
    /// Builds a suffix for labels, e.g. Keys.P gives " (P)". Keys.None gives an empty string.
    /// </summary>
    public string GetShortcutInfo(Keys _key)
    {
      if (_key == Keys.None)
        return "";

      return string.Format(" ({0})", _key);
    }

    /// <summary>
    /// Each key is stored as a single byte. The order here must match what Deserialize reads for
    /// CurrentFormatVersion.
    /// </summary>
    public void Serialize(BinaryWriter _writer)
    {
      _writer.Write((Byte) CameraForwardKey);
      _writer.Write((Byte) CameraBackwardKey);
      _writer.Write((Byte) CameraLeftKey);
      _writer.Write((Byte) CameraRightKey);
      _writer.Write((Byte) CameraUpKey);
      _writer.Write((Byte) CameraDownKey);
      _writer.Write((Byte) CameraFocusKey);
      _writer.Write(DisableMouseCapture);

      _writer.Write((Byte) PositionKey);
      _writer.Write((Byte) OrientationKey);
      _writer.Write((Byte) BlockSizeKey);
      _writer.Write((Byte) PivotOffsetKey);
      _writer.Write((Byte) StretchKey);

      _writer.Write((Byte) PenKey);
      _writer.Write((Byte) EraserKey);
      _writer.Write((Byte) RectangleSelectionKey);
      _writer.Write((Byte) MoveLayerKey);
      _writer.Write((Byte) FillKey);

      _writer.Write((Byte) TogglePlayback);
      _writer.Write((Byte) ToggleKeyframe);

      _writer.Write((Byte) ShortcutKeySetting);
    }

    /// <summary>
    /// Reads fields in the same order Serialize writes them, skipping those the given version
    /// lacks; skipped fields keep their current values. CameraFocusKey moved: versions 11–12 stored
    /// it after MoveLayerKey, and version 13 onward stores it right after CameraDownKey.
    /// </summary>
    public void Deserialize(BinaryReader _reader, UInt16 _uiFormatVersion)
    {
      CameraForwardKey = (Keys) _reader.ReadByte();
      CameraBackwardKey = (Keys) _reader.ReadByte();
      CameraLeftKey = (Keys) _reader.ReadByte();
      CameraRightKey = (Keys) _reader.ReadByte();

      CameraUpKey = (Keys) _reader.ReadByte();
      CameraDownKey = (Keys) _reader.ReadByte();
      if (_uiFormatVersion >= 13)
        CameraFocusKey = (Keys) _reader.ReadByte();
      if (_uiFormatVersion >= 16)
        DisableMouseCapture = _reader.ReadBoolean();

      PositionKey = (Keys) _reader.ReadByte();
      OrientationKey = (Keys) _reader.ReadByte();
      BlockSizeKey = (Keys) _reader.ReadByte();
      PivotOffsetKey = (Keys) _reader.ReadByte();
      StretchKey = (Keys) _reader.ReadByte();

      PenKey = (Keys) _reader.ReadByte();
      EraserKey = (Keys) _reader.ReadByte();

      // Files older than version 8 have no selection or layer keys here.
      if (_uiFormatVersion >= 8)
      {
        RectangleSelectionKey = (Keys) _reader.ReadByte();
        MoveLayerKey = (Keys) _reader.ReadByte();
      }
      // Handles the earlier position of the focus key, used only by versions 11 and 12.
      if (_uiFormatVersion >= 11 && _uiFormatVersion < 13)
        CameraFocusKey = (Keys) _reader.ReadByte();

      if (_uiFormatVersion >= 13)
      {
        FillKey = (Keys) _reader.ReadByte();
      }

      if (_uiFormatVersion >= 14)
      {
        TogglePlayback = (Keys) _reader.ReadByte();
        ToggleKeyframe = (Keys) _reader.ReadByte();
      }

      // The shortcut modifier is stored last, after the playback keys, from version 12 onward.
      if (_uiFormatVersion >= 12)
      {
        ShortcutKeySetting = (ShortcutKey) _reader.ReadByte();
      }

      // For version-4 files only, a stored down key with raw value 16 is replaced by LeftShift.
      if (_uiFormatVersion == 4 && CameraDownKey == (Keys) 16)
      {
        CameraDownKey = Keys.LeftShift;
      }
    }
  }

  class Settings
  {
    public readonly Color DefaultBackgroundColor = new Color(27, 26, 25);
    /// <summary>
    /// Written first in every file. ReadFromFile ignores any file whose number is larger than this.
    /// </summary>
    public const UInt16 CurrentFormatVersion = 16;

    public String CultureName = "";

    /// <summary>
    /// Gets the keyboard control settings.
    /// </summary>
    public ControlSettings Controls { get; private set; }
    public bool AutoStartLocalServer = true;
    public Boolean FlashOnNewMessage = true;
    public Boolean DisplayModelGrid = true;
    public Boolean UsePNGClipboard = false;
    public Color ModelBackgroundColor;
    public Color MapBackgroundColor;

    public Settings()
    {
      ModelBackgroundColor = DefaultBackgroundColor;
      MapBackgroundColor = DefaultBackgroundColor;
      Controls = new ControlSettings();
    }

    /// <summary>
    /// Writes, in order: version, culture name, AutoStartLocalServer, FlashOnNewMessage,
    /// UsePNGClipboard, DisplayModelGrid, the two colours, then controls. ReadFromFile expects this
    /// exact order.
    /// </summary>
    public void WriteToFile(String _strPath)
    {
      using (FileStream fs = File.OpenWrite(_strPath))
        using (BinaryWriter writer = new BinaryWriter(fs))
        {
          writer.Write((UInt16) CurrentFormatVersion);
          writer.Write(CultureName);
          writer.Write((Boolean) AutoStartLocalServer);
          writer.Write((Boolean) FlashOnNewMessage);
          writer.Write((Boolean) UsePNGClipboard);
          writer.Write((Boolean) DisplayModelGrid);
          // Colours are stored as Vector3, three floats, and rebuilt with new Color(Vector3) on
          // load.
          writer.Write(ModelBackgroundColor.ToVector3());
          writer.Write(MapBackgroundColor.ToVector3());
          Controls.Serialize(writer);
        }
    }

    public void ReadFromFile(String _strPath)
    {
      try
      {
        using (FileStream fs = File.OpenRead(_strPath))
        using (BinaryReader reader = new BinaryReader(fs))
        {
          UInt16 iFormatVersion = reader.ReadUInt16();
          // A file from a newer format is abandoned after its version is read, leaving all
          // settings unchanged.
          if (iFormatVersion > CurrentFormatVersion)
            return;

          CultureName = reader.ReadString();
          // Versions 3 to 14 stored one extra byte here, which is read only to skip past it.
          if (3 <= iFormatVersion && iFormatVersion < 15)
            reader.ReadByte();
          if (10 <= iFormatVersion)
            AutoStartLocalServer = reader.ReadBoolean();
          if (6 <= iFormatVersion)
            FlashOnNewMessage = reader.ReadBoolean();
          if (9 <= iFormatVersion)
            UsePNGClipboard = reader.ReadBoolean();
          // The grid flag and both background colours first appear together in version 7.
          if (7 <= iFormatVersion)
          {
            DisplayModelGrid = reader.ReadBoolean();
            ModelBackgroundColor = new Color(reader.ReadVector3());
            MapBackgroundColor = new Color(reader.ReadVector3());
          }
          // Key bindings exist only from version 4, so older files keep the default controls.
          if (4 <= iFormatVersion)
            Controls.Deserialize(reader, iFormatVersion);
        }
      }
      catch (FileNotFoundException) { }
    }
  }
}
