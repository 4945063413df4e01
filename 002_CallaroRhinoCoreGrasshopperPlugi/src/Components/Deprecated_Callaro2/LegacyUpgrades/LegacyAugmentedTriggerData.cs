/*
 * Reads the user's enabled flag out of trigger state that was stored as a BinaryFormatter blob.
 * The private nested classes mirror the stored class layout so the formatter can rebuild an object
 * from it. The binder maps the four stored trigger type names onto these local classes, and
 * nothing in the blob but IsEnabledByUser is used.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Callaro.RhinoCore.GrasshopperPlugin.Components.Deprecated_Callaro2.LegacyUpgrades {
  [Serializable]
  internal static class LegacyAugmentedTriggerData {
    /// <summary>
    /// Returns the deserialized IsEnabledByUser value. Any failure ends in the catch and yields
    /// false: null or malformed bytes, a type name the binder rejects, or a root object that is not
    /// AugmentedTriggerData, which leaves the cast null.
    /// </summary>
    public static bool IsChecked(byte[] data) {
      try {
        using (var stream = new MemoryStream(data)) {
          var formatter = new BinaryFormatter() { Binder = new LegacySerializationBinder() };
          AugmentedTriggerData result = formatter.Deserialize(stream) as AugmentedTriggerData;
          
          return result!.IsEnabledByUser;
        }
      } catch {
        return false;
      }
    }
    
    /// <summary>
    /// Matches on the stored type name alone and ignores the assembly name. Anything outside the
    /// four trigger classes throws, and IsChecked turns that into false.
    /// </summary>
    private class LegacySerializationBinder : SerializationBinder {
      public override Type BindToType(string assemblyName, string typeName) {
        return typeName switch {
          "Callaro.IO.Grasshopper3d.SliderData" => typeof(SliderData),
          "Callaro.IO.Grasshopper3d.ToggleData" => typeof(ToggleData),
          "Callaro.IO.Grasshopper3d.ButtonData" => typeof(ButtonData),
          "Callaro.IO.Grasshopper3d.ValueListData" => typeof(ValueListData),
          _ => throw new SerializationException("Unexpected type in legacy trigger data: " + typeName)
        };
      }
    }
    
    [Serializable]
    abstract class AugmentedTriggerData {
      public enum TriggerType {
        Slider,
        Button,
        Toggle,
        ValueList,
      }

      /// <summary>
      /// Because this field is NonSerialized, a deserialized object always comes back unlocked,
      /// whatever was stored.
      /// </summary>
      [NonSerialized]
      private bool isLocked;

      public abstract TriggerType Type { get; }
      public int Priority { get; private set; }

      public bool IsEnabledByUser { get; private set; }
      public bool HasBeenCycled;

      public bool IsLocked {
        get => isLocked;
        set => isLocked = value;
      }

      /// <summary>
      /// These defaults apply only to objects built with new. BinaryFormatter does not run this
      /// constructor, so stored Priority and IsEnabledByUser values are kept.
      /// </summary>
      public AugmentedTriggerData() {
        Priority = 100;
        IsEnabledByUser = false;
      }

      public void Cycle() {
        IsEnabledByUser = !IsEnabledByUser;
        HasBeenCycled = true;
      }

      /// <summary>
      /// Picks the subclass from the Grasshopper object's type, testing slider, toggle, button,
      /// then value list. Any other object throws ArgumentException.
      /// </summary>
      public static AugmentedTriggerData CreateFor(IGH_DocumentObject component) {
        if (component is GH_NumberSlider)
          return new SliderData();

        if (component is GH_BooleanToggle)
          return new ToggleData();

        if (component is GH_ButtonObject)
          return new ButtonData();

        if (component is GH_ValueList)
          return new ValueListData();

        throw new System.ArgumentException(string.Format("Cannot create {0} for document object of type {1}",
            nameof(AugmentedTriggerData),
            component.GetType()));
      }
    }

    [Serializable]
    class SliderData : AugmentedTriggerData {
      public override TriggerType Type => TriggerType.Slider;
    }

    [Serializable]
    class ToggleData : AugmentedTriggerData {
      public override TriggerType Type => TriggerType.Toggle;
    }

    [Serializable]
    class ButtonData : AugmentedTriggerData {
      public override TriggerType Type => TriggerType.Button;
      public int LastPressId;
    }

    [Serializable]
    class ValueListData : AugmentedTriggerData {
      public override TriggerType Type => TriggerType.ValueList;
    }
  }
}
