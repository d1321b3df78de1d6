using System;
using System.Collections.Generic;

namespace LanreLio
{
    public class InputDeviceProfile
    {
        /* Profile for an input device.  It uses variable length tables to create generic storage for different device types.
         * All devices can have buttons, POVs and axes.  */

        public InputDeviceProfile(IDTypes idType,int deviceIdx, int nButtons, int nPOVs, int nAxes) // Make a new Input Profile.
        {
            // Profile fields are public and settable, so the count fields can drift from the list
            // lengths if a caller resizes one without the other.
            t = idType;
            dIdx = deviceIdx; // This profile's device index.

            numButtons = nButtons;
            numPOVs = nPOVs;
            numAxes = nAxes;

            /* The 'translate' tables start as identity mappings, one entry per reported button or POV.
             * trans[x] is A source code.  rev[a] is x game code. */

            buttonDown = new List<int>();
            buttonTranslate = new List<int>();
            // Button forward and reverse tables both start as identity, so lookups from either
            // side return the same index until a remap changes them; a remap must update both
            // tables together or they disagree.
            buttonRevTranslate = new List<int>();
            // A zero or negative button count leaves all three button lists empty, so any index
            // into them throws.
            for (var i = 0; i < numButtons; i++)
            {
                buttonDown.Add(0);
                buttonTranslate.Add(i);
                buttonRevTranslate.Add(i);
            }

            /* povs are Direction Pad controls.  */

            povDX = new List<int>();
            povDY = new List<int>();
            // POV tables follow the same identity start as buttons, one entry per reported POV,
            // with both direction lists starting at 0.
            povTranslate = new List<int>();
            povRevTranslate = new List<int>();
            for (var i = 0; i < numPOVs; i++)
            {
                povDX.Add(0);
                povDY.Add(0);
                povTranslate.Add(i);
                povRevTranslate.Add(i);
            }

            /* Axes information is kept in a list for the device.  Axes all have explicit neutral values.  */

            axValue = new List<int>();
            axRange1 = new List<int>();
            axRange2 = new List<int>();
            axDeadZone = new List<int>();
            // Every axis list gets exactly numAxes entries, so all five stay index-aligned: entry
            // i of each list describes the same axis.
            axNeutral = new List<int>();
            for (var i = 0; i < numAxes; i++)
            {
                // Each axis defaults to the range 0..65535 with neutral 0, so the neutral point
                // sits at the low end of the range until a caller sets a centre such as 32767.
                axRange1.Add(0);  // Set for 0 to 65535 as default.
                axRange2.Add(65535);
                axDeadZone.Add(0);
                axNeutral.Add(0);
                axValue.Add(0);
            }
        }
        public enum IDTypes
        {
            KEYBOARD, MOUSE, CONTROLLER, TOUCHSCREEN,
        };
        /// <summary>
        /// IDTypes has no AI member, unlike ISSources, so an AI slot has no matching device type
        /// here.
        /// </summary>
        public IDTypes t; // The device type.
        public int dIdx; // The parent device.

        /* Buttons are within device.  In DX they get a number 0 to x-1.
         * They for the most part are True/False only.  */

        public int numButtons; // The number of buttons the device supports.
        public List<int> buttonDown; // The current button down status.
        public List<int> buttonTranslate; // Menu entries to DX/browser/accelerometer numbers.
        public List<int> buttonRevTranslate; // DX numbers to menu Entries

        /* POVs can be translated like buttons. */

        public int numPOVs; // The number of POVs the device supports.
        public List<int> povDX, povDY; // The current bitfield of POVs. 
        public List<int> povTranslate; // Translate to convert to DX.
        public List<int> povRevTranslate; // Translate from DX.

        /* Axes are integers, 0 to 65535 by default.  They have a neutral point and a dead zone around it.  */

        public int numAxes; // The number of axes the device supports.
        public List<int> axValue; // The current value of the axes.
        public List<int> axRange1, axRange2; // The lower and upper legal axes values.
        public List<int> axDeadZone; // How close to neutral the axes are if they are in the dead zone
        public List<int> axNeutral; // The center, default 0.
    }

    /* Input Slot binds a game function to a source input of a device.  */

    public class InputSlotProfile
    {
        /* Profile for a binding of a game function to certain input devices at a high level. */

        public InputSlotProfile(ISSources src, ISCharacterization chr,int dIdx, int sIdx, int lIdx, string desc)
        {
            source = src;
            characterization = chr;
            deviceIndex = dIdx;
            subIndex = sIdx;
            listIndex = lIdx;
            description = desc;
            // All last-seen measures start at zero, so the first reading is compared against zero.
            lastDep = 0;
            lastTapCount = 0;
            lastIntMeasure = 0;
            lastFloatMeasure = 0;

        }

        public enum ISSources
        {
            KEYBOARD, MOUSE, CONTROLLER, TOUCHSCREEN, AI
        }

        public enum ISCharacterization
        {
            TOGGLE, TAP_QUEUE, INTEGER_EXTENT, FLOAT_EXTENT_UNSIGNED, FLOAT_EXTENT_SIGNED
        }


        public ISSources source;
        public ISCharacterization characterization;
        public int deviceIndex; // Index within the Binding physical device profile.
        /// <summary>
        /// The meaning of subIndex depends on the source device: a button number, a POV direction
        /// or an axis number.
        /// </summary>
        public int subIndex; // button #, pov dir in pov, axis #.
        public int listIndex; // Index within the binding list that the creator uses to store names, colors, and to assign into above lists.
        public string description; // String label description.
        public int lastDep;
        public int lastTapCount; // As needed.
        public int lastIntMeasure; // As needed.
        public double lastFloatMeasure; // As needed.

    }
}
