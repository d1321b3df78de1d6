/*
 * Bridges host keyboard, mouse and DirectInput game-controller state into a scripting runtime.
 * initInputFuncs registers the Input_* handlers with Statement and builds the key-code tables and
 * device profiles, so it must run before any other member. The host's key handlers (eventKeyDown,
 * eventKeyUp, feedRepeat) fill a FIFO of key codes, a parallel list of modifier flags and a
 * 256-entry key-down table. pollDevices copies mouse globals and controller readings into the
 * InputDeviceProfile list and queues mouse callbacks. Script handlers take arguments from the
 * Statement stack and answer through Statement.rValue, and slot profiles from setSlotProfile
 * decide which device inputs readInputs reports and writeInputs overwrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteTec;

using SharpDX.DirectInput;

namespace LanreLio
{
    public class Input
    {
        /// <summary>
        /// Modifier and lock bit flags, all at bit 16 or above, carried in the shift word stored
        /// beside each buffered key code and tested by Input_keyCode2Char.
        /// </summary>
        public const int SHIFT = 1 << 16;
        public const int CONTROL = 1 << 17;
        public const int ALT = 1 << 18;
        public const int CAPS_LOCK = 1 << 20;
        public const int NUM_LOCK = 1 << 21;
        public const int SCROLL_LOCK = 1 << 22;
        /// <summary>
        /// Set by eventKeyDown when exactly one of SHIFT and CAPS_LOCK is on, so letters pick their
        /// shifted form independently of the SHIFT bit used for digits and symbols.
        /// </summary>
        public const int LETTER_SHIFT = 1 << 23;

        /// <summary>
        /// Auto-repeat timing for feedRepeat, in the caller's millisecond ticks: first repeat after
        /// 300 ms held, then at most one repeat per 25 ms.
        /// </summary>
        public const int REPEAT_DELAY_MS = 300;
        public const int REPEAT_DELAY_RATE = 25;

        /// <summary>
        /// Parallel FIFOs: keyboardBuffer[i] is a key code and shiftBuffer[i] is the flag word
        /// captured with it, so every add and remove must touch both lists at the same index.
        /// </summary>
        public static List<int> keyboardBuffer = new List<int>();
        public static List<int> shiftBuffer = new List<int>();

        /// <summary>
        /// Filled to 256 entries by initInputFuncs and indexed by key code; keyDownStatus holds 1
        /// while a key is down, and the two char tables give the character for the unshifted and
        /// shifted state, with 0 meaning no character.
        /// </summary>
        public static List<int> keyDownStatus = new List<int>();
        public static List<int> keyCodeToChar = new List<int>();
        public static List<int> keyCodeToCharShifted = new List<int>();

        public static int lockStates = 0;

        /// <summary>
        /// Auto-repeat state: lastHeldKeyCode 0 means nothing to repeat, and lastHeldRepped -1
        /// means feedRepeat has not yet started timing the current key.
        /// </summary>
        public static int lastHeldRepped = -1;
        public static int lastHeldKeyCode = 0;
        public static int lastHeldShift = 0;
        public static int lastHeldMS = 0;
        public static int lastRepMS = 0;

        public static int mouseX = 0;
        public static int mouseY = 0;
        public static int mWheel = 0;
        /// <summary>
        /// One entry per mouse button; readMouseInfo packs the five entries into a bitmask,
        /// pollDevices copies only the first three into the mouse profile.
        /// </summary>
        public static int[] mDownStatus = new int[5];
        /// <summary>
        /// Event flags consumed and cleared by each pollDevices call, which queues the matching
        /// callback only when its ID is nonzero.
        /// </summary>
        public static bool recvMDown = false;
        public static bool recvMUp = false;
        public static bool recvMMove = false;
        public static bool recvMWheel = false;

        public static int mPressedCallbackID = 0;
        public static int mReleasedCallbackID = 0;
        public static int mMoveCallbackID = 0;
        public static int mWheelCallbackID = 0;

        /// <summary>
        /// Controller devices are kept in enumeration order; devGamepads[k] belongs to the device
        /// profile at idProfiles index k + 2, after the keyboard and mouse profiles.
        /// </summary>
        public static DirectInput diManager;
        public static List<DeviceInstance> diGamepads = new List<DeviceInstance>();
        public static List<Joystick> devGamepads = new List<Joystick>();
        public static bool isAcquired = false;

        /// <summary>
        /// idProfiles is indexed by device (0 keyboard, 1 mouse, 2+ controllers); isProfiles is
        /// indexed by slot ID and each inner list holds the input mappings of that slot.
        /// </summary>
        public static List<InputDeviceProfile> idProfiles = new List<InputDeviceProfile>();
        public static List<List<InputSlotProfile>> isProfiles = new List<List<InputSlotProfile>>();

        public static bool failedReacquire = false;
        /// <summary>
        /// Controllers are read once every pollPeriod calls to pollDevices; pollIter counts down to
        /// the next read and pollEmptyCount counts idle controller reads before the period is
        /// lengthened.
        /// </summary>
        public static int pollPeriod = 1;
        public static int pollIter = 0;
        public static int pollEmptyCount = 0;

        /// <summary>
        /// Script arguments sit just above the stack pointer: argument 1 at sp + 1, argument 2 at
        /// sp + 2.
        /// </summary>
        public static int GET_I1 ()
        {
            return Statement.stack[Statement.sp + 1].i;
        }

        public static int GET_I2 ()
        {
            return Statement.stack[Statement.sp + 2].i;
        }

        public static PDList GET_L1 ()
        {
            return Statement.stack[Statement.sp + 1].asList();
        }

        public static PDList GET_L2 ()
        {
            return Statement.stack[Statement.sp + 2].asList();
        }

        /// <summary>
        /// Each RETURN overload stores the handler's result in Statement.rValue with the setter
        /// that matches the value's type.
        /// </summary>
        public static void RETURN(int i)
        {
            Statement.rValue.setInt(i);
        }

        public static void RETURN(double f)
        {
            Statement.rValue.setFloat(f);
        }

        public static void RETURN(String s)
        {
            Statement.rValue.setString(s);
        }

        public static void RETURN(PDList l)
        {
            Statement.rValue.setList(l);
        }

        public static void RETURN(PDDict d)
        {
            Statement.rValue.setDict(d);
        }

        public static void RETURN(PDInst inst)
        {
            Statement.rValue.setInst(inst);
        }

        /// <summary>
        /// Arguments: key code and the shift word stored with it; keyCode must be 0–255 to index
        /// the tables. Letters 65–90 choose the table by LETTER_SHIFT, numpad codes 96–111 by
        /// NUM_LOCK, everything else by SHIFT. For example 65 with LETTER_SHIFT gives 'A', without
        /// it 'a'; 49 with SHIFT gives '!'.
        /// </summary>
        public static void Input_keyCode2Char ()
        {
            int keyCode = GET_I1();
            int shiftCode = GET_I2();
            if (keyCode >= 65 && keyCode <= 90)
            {
                keyCode = (shiftCode & LETTER_SHIFT) != 0 ? keyCodeToCharShifted[keyCode] : keyCodeToChar[keyCode];
            }
            else if (keyCode >= 96 && keyCode <= 111)
            {
                keyCode = (shiftCode & NUM_LOCK) != 0 ? keyCodeToCharShifted[keyCode] : keyCodeToChar[keyCode];
            }
            else
            {
                keyCode = (shiftCode & SHIFT) != 0 ? keyCodeToCharShifted[keyCode] : keyCodeToChar[keyCode];
            }
            // Only printable ASCII 32–126 and the control codes 8–13 and 27 become a one-character
            // string; a table entry of 0 or any other code yields the empty string.
            string o = "";
            if (keyCode >= 32 && keyCode < 127)
            {
                o = new string((char)keyCode, 1);
            }
            else if (keyCode >= 8 && keyCode <= 13 || keyCode == 27)
            {
                o = new string((char)keyCode, 1);
            }
            RETURN(o);
        }

        /// <summary>
        /// Empties both FIFOs together so they stay the same length.
        /// </summary>
        public static void Input_clearKeyBuffer ()
        {
            keyboardBuffer.Clear();
            shiftBuffer.Clear();
        }

        /// <summary>
        /// Pops the oldest entry and returns it as [keyCode, shiftWord], or null when the buffer is
        /// empty.
        /// </summary>
        public static void Input_readKeyBuffer ()
        {
            if (keyboardBuffer.Count > 0)
            {
                int key = keyboardBuffer[0];
                int shift = shiftBuffer[0];
                PDList o = new PDList();
                o.append(key);
                o.append(shift);
                keyboardBuffer.RemoveAt(0);
                shiftBuffer.RemoveAt(0);
                RETURN(o);
            }
            else
            {
                Statement.rValue.setNull();
            }
        }

        /// <summary>
        /// Takes a flat list of alternating key and shift values and appends each pair to the
        /// FIFOs. The len - 1 bound drops an unpaired trailing element; a string key is stored as
        /// the code of its first character.
        /// </summary>
        public static void Input_writeKeyBuffer ()
        {
            PDList keyboardList = GET_L1();
            for (int i = 0; i < keyboardList.len - 1; i += 2)
            {
                int key;
                if (keyboardList.getValue(i) is String)
                {
                    key = keyboardList.getString(i)[0];
                }
                else
                {
                    key = keyboardList.getInt(i);
                }
                int shift = keyboardList.getInt(i + 1);
                keyboardBuffer.Add(key);
                shiftBuffer.Add(shift);
            }
        }

        /// <summary>
        /// Returns 1 if the key is currently down, else 0; keyCode must be 0–255.
        /// </summary>
        public static void Input_readKeyDown ()
        {
            int keyCode = GET_I1();
            RETURN(keyDownStatus[keyCode]);
        }

        /// <summary>
        /// Arguments: slot ID and an info list of six entries whose last entry is a description.
        /// Missing slots up to slotId are created empty, and a profile with the same description in
        /// that slot is replaced in place rather than added twice.
        /// </summary>
        public static void Input_setSlotProfile ()
        {
            int slotId = GET_I1();
            PDList info = GET_L2();
            while (slotId >= isProfiles.Count)
            {
                isProfiles.Add(new List<InputSlotProfile>());
            }
            List<InputSlotProfile> p = isProfiles[slotId];
            InputSlotProfile isp = new InputSlotProfile(
                (InputSlotProfile.ISSources)info.getInt(0),
                (InputSlotProfile.ISCharacterization)info.getInt(1),
                info.getInt(2),
                info.getInt(3),
                info.getInt(4),
                info.getString(5));
            int index = -1;
            for (int i = 0; i < p.Count; ++i)
            {
                if (p[i].description == info.getString(5))
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
                p.Add(isp);
            else
                p[index] = isp;
        }

        /// <summary>
        /// Returns one four-entry row per listIndex: [active 0/1, tap count, change since the last
        /// read, current value]. Rows with no mapping stay all zero, and when several profiles
        /// share a listIndex the later one overwrites the earlier one's entries. An unknown slot
        /// returns null.
        /// </summary>
        public static void Input_readInputs ()
        {
            int slotId = GET_I1();
            if (slotId >= isProfiles.Count)
            {
                Statement.rValue.setNull();
                return;
            }
            List<InputSlotProfile> profiles = isProfiles[slotId];
            PDList o = new PDList();
            foreach (InputSlotProfile p in profiles)
            {
                // Grows the result with zero rows until p.listIndex exists, so listIndex values
                // need not be contiguous or in order.
                while (p.listIndex >= o.len)
                {
                    PDList subO = new PDList();
                    subO.append(0);
                    subO.append(0);
                    subO.append(0);
                    subO.append(0);
                    o.append(subO);
                }
                // A profile naming a missing device makes the whole call return null, though
                // profiles handled before it have already updated their tracking state.
                if (p.deviceIndex >= idProfiles.Count)
                {
                    Statement.rValue.setNull();
                    return;
                }
                PDList subO2 = o.getList(p.listIndex);
                InputDeviceProfile dp = idProfiles[p.deviceIndex];
                // For the keyboard, subIndex is a key code. The tap count rises only on a press
                // edge: v nonzero while lastDep was 0, so holding a key across several reads
                // counts once.
                if (dp.t == InputDeviceProfile.IDTypes.KEYBOARD)
                {
                    int v = keyDownStatus[p.subIndex];
                    subO2.setValue(0, v);
                    if (v != 0 && p.lastDep == 0) p.lastTapCount++;
                    subO2.setValue(1, p.lastTapCount);
                    p.lastDep = v;
                }
                else if (dp.t == InputDeviceProfile.IDTypes.MOUSE)
                {
                    // Mouse subIndex 0–2 are the X, Y and wheel axes filled by pollDevices; 3 and
                    // up map to buttonDown[subIndex - 3]. Axes report active whenever their value
                    // is nonzero but never raise the tap count.
                    if (p.subIndex >= 0 && p.subIndex <= 2)
                    {
                        int v = dp.axValue[p.subIndex];
                        subO2.setValue(0, v == 0 ? 0 : 1);
                        subO2.setValue(1, p.lastTapCount);
                        if (p.characterization == InputSlotProfile.ISCharacterization.INTEGER_EXTENT)
                        {
                            subO2.setValue(2, v - p.lastIntMeasure);
                            subO2.setValue(3, v);
                            p.lastIntMeasure = v;
                        }
                        else if (p.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_UNSIGNED)
                        {
                            // Divides the raw value by the axis span without subtracting axRange1;
                            // equal range ends give an infinite or NaN double rather than an
                            // exception.
                            double v2 = (double)v / (dp.axRange2[p.subIndex] - dp.axRange1[p.subIndex]);
                            subO2.setValue(2, v2 - p.lastFloatMeasure);
                            subO2.setValue(3, v2);
                            p.lastFloatMeasure = v2;
                        }
                        else if (p.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_SIGNED)
                        {
                            // Maps axRange1..axRange2 onto -1..1. Example: range -100..100 and v =
                            // 50 gives (150 / 200) * 2 - 1 = 0.5.
                            double v2 = (double)(v - dp.axRange1[p.subIndex]) / (dp.axRange2[p.subIndex] - dp.axRange1[p.subIndex]) * 2.0 - 1.0;
                            subO2.setValue(2, v2 - p.lastFloatMeasure);
                            subO2.setValue(3, v2);
                            p.lastFloatMeasure = v2;
                        }
                    }
                    else
                    {
                        int buttonIndex = p.subIndex - 3;
                        int v = dp.buttonDown[buttonIndex];
                        subO2.setValue(0, v);
                        if (v != 0 && p.lastDep == 0) p.lastTapCount++;
                        subO2.setValue(1, p.lastTapCount);
                        p.lastDep = v;
                    }
                }
                else if (dp.t == InputDeviceProfile.IDTypes.CONTROLLER)
                {
                    // Controller subIndex 0–4 are X, Y, Z, RotationX and RotationY as stored by
                    // pollDevices; an axis counts as active, and as a tap edge, only when its
                    // magnitude exceeds that axis's dead zone.
                    if (p.subIndex >= 0 && p.subIndex <= 4)
                    {
                        int v = dp.axValue[p.subIndex];
                        int a = (Math.Abs(v) > dp.axDeadZone[p.subIndex]) ? 1 : 0;
                        subO2.setValue(0, a);
                        if (a != 0 && p.lastDep == 0) p.lastTapCount++;
                        subO2.setValue(1, p.lastTapCount);
                        p.lastDep = a;
                        if (p.characterization == InputSlotProfile.ISCharacterization.INTEGER_EXTENT)
                        {
                            subO2.setValue(2, v - p.lastIntMeasure);
                            subO2.setValue(3, v);
                            p.lastIntMeasure = v;
                        }
                        else if (p.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_UNSIGNED)
                        {
                            double v2 = (double)v / (dp.axRange2[p.subIndex] - dp.axRange1[p.subIndex]);
                            subO2.setValue(2, v2 - p.lastFloatMeasure);
                            subO2.setValue(3, v2);
                            p.lastFloatMeasure = v2;
                        }
                        else if (p.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_SIGNED)
                        {
                            double v2 = (double)(v - dp.axRange1[p.subIndex]) / (dp.axRange2[p.subIndex] - dp.axRange1[p.subIndex]) * 2.0 - 1.0;
                            subO2.setValue(2, v2 - p.lastFloatMeasure);
                            subO2.setValue(3, v2);
                            p.lastFloatMeasure = v2;
                        }
                    }
                    else if (p.subIndex >= 5 && p.subIndex <= 6 && dp.numPOVs > 0)
                    {
                        int v = p.subIndex == 5 ? dp.povDX[0] : dp.povDY[0];
                        int spH = (v == 0) ? 0 : 1;
                        subO2.setValue(0, spH);
                        if (spH != 0 && p.lastDep == 0) p.lastTapCount++;
                        subO2.setValue(1, p.lastTapCount);
                        p.lastDep = spH;
                        subO2.setValue(3, v);
                    }
                    else if (p.subIndex >= 7 && p.subIndex < 7 + dp.numButtons)
                    {
                        int buttonIndex = p.subIndex - 7;
                        int v = dp.buttonDown[buttonIndex];
                        subO2.setValue(0, v);
                        if (v != 0 && p.lastDep == 0) p.lastTapCount++;
                        subO2.setValue(1, p.lastTapCount);
                        p.lastDep = v;
                    }
                }
            }
            RETURN(o);
        }

        /// <summary>
        /// Resets tap, edge and measure tracking for every profile in the slot and zeros the
        /// button, POV and axis buffers of the devices they use; the slot must already exist. For
        /// the mouse, axes are reseeded from the current pointer position and lastIntMeasure set to
        /// it, so the next readInputs reports a zero X/Y change instead of a jump from 0.
        /// </summary>
        public static void Input_clearPolling ()
        {
            int slotId = GET_I1();
            foreach (InputSlotProfile p in isProfiles[slotId])
            {
                p.lastDep = 0;
                p.lastTapCount = 0;
                p.lastIntMeasure = 0;
                p.lastFloatMeasure = 0;
                InputDeviceProfile dp = idProfiles[p.deviceIndex];
                for (int i = 0; i < dp.numButtons; ++i)
                {
                    dp.buttonDown[i] = 0;
                }
                for (int i = 0; i < dp.numPOVs; ++i)
                {
                    dp.povDX[i] = 0;
                    dp.povDY[i] = 0;
                }
                for (int i = 0; i < dp.numAxes; ++i)
                {
                    dp.axValue[i] = 0;
                }
                if (dp.t == InputDeviceProfile.IDTypes.MOUSE)
                {
                    dp.axValue[0] = mouseX;
                    dp.axValue[1] = mouseY;
                    if (p.subIndex == 0)
                        p.lastIntMeasure = mouseX;
                    if (p.subIndex == 1)
                        p.lastIntMeasure = mouseY;
                    for (int c = 0; c < mDownStatus.Length; ++c) {
                        mDownStatus[c] = 0;
                    }
                    mWheel = 0;
                }
            }
        }

        /// <summary>
        /// Each row is [value, tap increment, extent, listIndex] and applies to every profile with
        /// that listIndex. Setting lastDep to v means a written press is not counted again as a new
        /// tap by the next readInputs.
        /// </summary>
        public static void Input_writeInputs ()
        {
            // The slot must already exist. For axes only the extent column (index 2) is applied
            // and converted back to a raw value; the value and tap columns are used for keys,
            // buttons and POVs.
            int slotId = GET_I1();
            PDList inputTable = GET_L2();
            List<InputSlotProfile> p = isProfiles[slotId];
            for (int i = 0; i < inputTable.len; ++i)
            {
                PDList inputRow = inputTable.getList(i);
                int v = inputRow.getInt(0);
                int tapAdd = inputRow.getInt(1);
                int cueIndex = inputRow.getInt(3);
                foreach (InputSlotProfile isp in p)
                {
                    if (isp.listIndex == cueIndex)
                    {
                        InputDeviceProfile dp = idProfiles[isp.deviceIndex];
                        if (dp.t == InputDeviceProfile.IDTypes.KEYBOARD)
                        {
                            keyDownStatus[isp.subIndex] = v;
                            isp.lastTapCount += tapAdd;
                            isp.lastDep = v;
                        }
                        else if (dp.t == InputDeviceProfile.IDTypes.MOUSE)
                        {
                            if (isp.subIndex >= 0 && isp.subIndex <= 2)
                            {
                                if (isp.characterization == InputSlotProfile.ISCharacterization.INTEGER_EXTENT)
                                {
                                    dp.axValue[isp.subIndex] = inputRow.getInt(2);
                                }
                                else if (isp.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_UNSIGNED)
                                {
                                    // Rescales an unsigned 0..1 extent into axRange1..axRange2 and
                                    // truncates toward zero when cast to int.
                                    dp.axValue[isp.subIndex] = (int)((inputRow.getFloat(2) * (dp.axRange2[isp.subIndex] - dp.axRange1[isp.subIndex])) + dp.axRange1[isp.subIndex]);
                                }
                                else if (isp.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_SIGNED)
                                {
                                    // Inverse of the signed mapping in Input_readInputs: with
                                    // range -100..100, an extent of 0.5 gives (1.5 * 0.5 * 200) -
                                    // 100 = 50.
                                    dp.axValue[isp.subIndex] = (int)(((inputRow.getFloat(2) + 1.0) * 0.5 * (dp.axRange2[isp.subIndex] - dp.axRange1[isp.subIndex]) + dp.axRange1[isp.subIndex]));
                                }
                            }
                            else
                            {
                                dp.buttonDown[isp.subIndex - 3] = v;
                                isp.lastTapCount += tapAdd;
                                isp.lastDep = v;
                            }
                        }
                        else if (dp.t == InputDeviceProfile.IDTypes.CONTROLLER)
                        {
                            if (isp.subIndex >= 0 && isp.subIndex <= 4)
                            {
                                if (isp.characterization == InputSlotProfile.ISCharacterization.INTEGER_EXTENT)
                                {
                                    dp.axValue[isp.subIndex] = inputRow.getInt(2);
                                }
                                else if (isp.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_UNSIGNED)
                                {
                                    dp.axValue[isp.subIndex] = (int)((inputRow.getFloat(2) * (dp.axRange2[isp.subIndex] - dp.axRange1[isp.subIndex])) + dp.axRange1[isp.subIndex]);
                                }
                                else if (isp.characterization == InputSlotProfile.ISCharacterization.FLOAT_EXTENT_SIGNED)
                                {
                                    dp.axValue[isp.subIndex] = (int)(((inputRow.getFloat(2) + 1.0) * 0.5 * (dp.axRange2[isp.subIndex] - dp.axRange1[isp.subIndex]) + dp.axRange1[isp.subIndex]));
                                }
                            }
                            else if (isp.subIndex >= 5 && isp.subIndex <= 6)
                            {
                                // A POV write stores the extent column as the direction on the
                                // first POV and marks the edge state from whether it is nonzero.
                                int v2 = inputRow.getInt(2);
                                int spH = (v2 == 0) ? 0 : 1;
                                if (isp.subIndex == 5)
                                    dp.povDX[0] = v2;
                                else
                                    dp.povDY[0] = v2;
                                isp.lastTapCount += tapAdd;
                                isp.lastDep = spH;
                            }
                            else
                            {
                                dp.buttonDown[isp.subIndex - 7] = v;
                                isp.lastTapCount += tapAdd;
                                isp.lastDep = v;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns [mouseX, mouseY, buttonMask, wheel], where button n sets bit 1 &lt;&lt; n;
        /// buttons 0 and 2 down give 1 | 4 = 5. The wheel is cleared after reading, so each call
        /// reports the movement since the previous read.
        /// </summary>
        public static void Input_readMouseInfo ()
        {
            PDList nInput = new PDList();
            nInput.append(mouseX);
            nInput.append(mouseY);
            nInput.append(((mDownStatus[0] == 0) ? 0 : 1) | ((mDownStatus[1] == 0) ? 0 : 2) | ((mDownStatus[2] == 0) ? 0 : 4) | ((mDownStatus[3] == 0) ? 0 : 8) | ((mDownStatus[4] == 0) ? 0 : 16));
            nInput.append(mWheel);
            mWheel = 0;
            RETURN(nInput);
        }

        /// <summary>
        /// Stores the callback ID that pollDevices queues on the matching mouse event; 0 disables
        /// that callback.
        /// </summary>
        public static void Input_setMousePressedCallback ()
        {
            mPressedCallbackID = GET_I1();
        }
        public static void Input_setMouseReleasedCallback ()
        {
            mReleasedCallbackID = GET_I1();
        }
        public static void Input_setMouseMoveCallback ()
        {
            mMoveCallbackID = GET_I1();
        }
        public static void Input_setMouseWheelCallback ()
        {
            mWheelCallbackID = GET_I1();
        }

        public static void Input_touchCancel ()
        {
            
        }
        public static void Input_setTouchCallback ()
        {
        }

        /// <summary>
        /// Acquires or releases every controller and returns false if any of them threw; a failure
        /// does not stop the remaining devices from being tried.
        /// </summary>
        public static bool setAcquisitionMode(bool aMode)
        {
            bool aOut = true;
            foreach (Joystick js in devGamepads)
            {
                try
                {
                    if (aMode)
                        js.Acquire();
                    else
                        js.Unacquire();
                }
                catch
                {
                    aOut = false;
                }
            }
            return aOut;
        }

        /// <summary>
        /// Must run once before the handlers are used: it registers them, sizes the 256-entry key
        /// tables and builds the device profile list that every handler indexes into.
        /// </summary>
        public static void initInputFuncs (System.Windows.Forms.Form inpForm)
        {
            Statement.registerBIHandler("Input", "keyCode2Char", Input_keyCode2Char);
            Statement.registerBIHandler("Input", "clearKeyBuffer", Input_clearKeyBuffer);
            Statement.registerBIHandler("Input", "readKeyBuffer", Input_readKeyBuffer);
            Statement.registerBIHandler("Input", "writeKeyBuffer", Input_writeKeyBuffer);
            Statement.registerBIHandler("Input", "readKeyDown", Input_readKeyDown);
            Statement.registerBIHandler("Input", "setSlotProfile", Input_setSlotProfile);
            Statement.registerBIHandler("Input", "readInputs", Input_readInputs);
            Statement.registerBIHandler("Input", "clearPolling", Input_clearPolling);
            Statement.registerBIHandler("Input", "writeInputs", Input_writeInputs);
            Statement.registerBIHandler("Input", "readMouseInfo", Input_readMouseInfo);
            Statement.registerBIHandler("Input", "setMousePressedCallback", Input_setMousePressedCallback);
            Statement.registerBIHandler("Input", "setMouseReleasedCallback", Input_setMouseReleasedCallback);
            Statement.registerBIHandler("Input", "setMouseMoveCallback", Input_setMouseMoveCallback);
            Statement.registerBIHandler("Input", "setMouseWheelCallback", Input_setMouseWheelCallback);
            Statement.registerBIHandler("Input", "touchCancel", Input_touchCancel);
            Statement.registerBIHandler("Input", "setTouchCallback", Input_setTouchCallback);
            // Starts both char tables as identity maps, then zeroes the symbol ranges and fills in
            // explicit entries, so later assignments win over the loops.
            for (int i = 0; i < 256; ++i) {
                keyDownStatus.Add(0);
                keyCodeToChar.Add(i);
                keyCodeToCharShifted.Add(i);
            }
            //Symbols:
            for (int i = 33; i <= 47; ++i)
            {
                keyCodeToChar[i] = 0;
                keyCodeToCharShifted[i] = 0;
            }
            for (int i = 91; i <= 127; ++i)
            {
                keyCodeToChar[i] = 0;
                keyCodeToCharShifted[i] = 0;
            }
            //Select letters:
            for (int i = 97; i <= 122; ++i)
            {
                keyCodeToChar[i - 32] = i;
            }
            keyCodeToCharShifted[48] = ')';
            keyCodeToCharShifted[49] = '!';
            keyCodeToCharShifted[50] = '@';
            keyCodeToCharShifted[51] = '#';
            keyCodeToCharShifted[52] = '$';
            keyCodeToCharShifted[53] = '%';
            keyCodeToCharShifted[54] = '^';
            keyCodeToCharShifted[55] = '&';
            keyCodeToCharShifted[56] = '*';
            keyCodeToCharShifted[57] = '(';
            //Tildes, dashes, equals:
            keyCodeToChar[192] = '`';
            keyCodeToCharShifted[192] = '~';
            keyCodeToChar[189] = '-';
            keyCodeToCharShifted[189] = '_';
            keyCodeToChar[173] = '-';
            keyCodeToCharShifted[173] = '_';
            keyCodeToChar[187] = '=';
            keyCodeToCharShifted[187] = '+';
            keyCodeToChar[61] = '=';
            keyCodeToCharShifted[61] = '+';
            //Brackets and slashes:
            keyCodeToChar[219] = '[';
            keyCodeToCharShifted[219] = '{';
            keyCodeToChar[221] = ']';
            keyCodeToCharShifted[221] = '}';
            keyCodeToChar[220] = '\\';
            keyCodeToCharShifted[220] = '|';
            //Semis:
            keyCodeToChar[186] = ';';
            keyCodeToCharShifted[186] = ':';
            keyCodeToChar[59] = ';';
            keyCodeToCharShifted[59] = ':';
            //Quotes:
            keyCodeToChar[222] = '\'';
            keyCodeToCharShifted[222] = '"';
            //Comma, period, slash:
            keyCodeToChar[188] = ',';
            keyCodeToCharShifted[188] = '<';
            keyCodeToChar[190] = '.';
            keyCodeToCharShifted[190] = '>';
            keyCodeToChar[191] = '/';
            keyCodeToCharShifted[191] = '?';
            //Numpad:
            keyCodeToChar[96] = 0;
            keyCodeToCharShifted[96] = '0';
            keyCodeToChar[97] = 0;
            keyCodeToCharShifted[97] = '1';
            keyCodeToChar[98] = 0;
            keyCodeToCharShifted[98] = '2';
            keyCodeToChar[99] = 0;
            keyCodeToCharShifted[99] = '3';
            keyCodeToChar[100] = 0;
            keyCodeToCharShifted[100] = '4';
            keyCodeToChar[101] = 0;
            keyCodeToCharShifted[101] = '5';
            keyCodeToChar[102] = 0;
            keyCodeToCharShifted[102] = '6';
            keyCodeToChar[103] = 0;
            keyCodeToCharShifted[103] = '7';
            keyCodeToChar[104] = 0;
            keyCodeToCharShifted[104] = '8';
            keyCodeToChar[105] = 0;
            keyCodeToCharShifted[105] = '9';
            keyCodeToChar[106] = '*';
            keyCodeToCharShifted[106] = '*';
            keyCodeToChar[107] = '+';
            keyCodeToCharShifted[107] = '+';
            keyCodeToChar[108] = ',';
            keyCodeToCharShifted[108] = ',';
            keyCodeToChar[109] = '-';
            keyCodeToCharShifted[109] = '-';
            keyCodeToChar[110] = 0;
            keyCodeToCharShifted[110] = '.';
            keyCodeToChar[111] = '/';
            keyCodeToCharShifted[111] = '/';

            diManager = new DirectInput();
            int ci = 0;
            // The keyboard is always profile 0 and the mouse profile 1; ci keeps counting so
            // controllers follow from index 2 in the same order they are added to devGamepads.
            idProfiles.Add(new InputDeviceProfile(InputDeviceProfile.IDTypes.KEYBOARD, ci++, 256, 0, 0));
            idProfiles.Add(new InputDeviceProfile(InputDeviceProfile.IDTypes.MOUSE, ci++, 3, 0, 3));
            IList<DeviceInstance> gpL = diManager.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
            foreach (DeviceInstance dev in gpL)
            {
                diGamepads.Add(dev);
                Joystick jsTmp = new Joystick(diManager, dev.InstanceGuid);
                devGamepads.Add(jsTmp);
                // NonExclusive and Background let the controller be read while the window is not
                // focused and without blocking other applications.
                jsTmp.SetCooperativeLevel(inpForm.Handle, CooperativeLevel.NonExclusive | CooperativeLevel.Background);
                // Each controller is acquired only long enough to read its button and POV counts
                // for the profile, then released; pollDevices acquires it again later.
                jsTmp.Acquire();
                JoystickState state = jsTmp.GetCurrentState();
                int numButtons = state.Buttons.Length;
                int numPOVs = state.PointOfViewControllers.Length;
                InputDeviceProfile idTmp = new InputDeviceProfile(InputDeviceProfile.IDTypes.CONTROLLER, ci++, numButtons, numPOVs, 5);
                idProfiles.Add(idTmp);
                jsTmp.Unacquire();
            }
        }

        /// <summary>
        /// Releases and disposes every controller and then the DirectInput manager, discarding
        /// exceptions so one failing device does not stop the rest from being released.
        /// </summary>
        public static void shutDown ()
        {
            foreach (Device dTmp in devGamepads)
            {
                try
                {
                    dTmp.Unacquire();
                }
                catch { }
                try
                {
                    dTmp.Dispose();
                }
                catch { }
            }
            try
            {
                diManager.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Called by the host with a key code and the three lock-key toggles. Modifier bits come
        /// from keyDownStatus before this key is marked down, using the Windows virtual-key codes
        /// for Shift, Ctrl and Alt (generic, left, right), so pressing Shift itself is not buffered
        /// with SHIFT set.
        /// </summary>
        public static void eventKeyDown (int keyCode, bool caps, bool num, bool scroll)
        {
            lockStates = (caps ? CAPS_LOCK : 0) | (num ? NUM_LOCK : 0) | (scroll ? SCROLL_LOCK : 0);
            if ((keyDownStatus[16] != 0) || (keyDownStatus[160] != 0) || (keyDownStatus[161] != 0))
            {
                lockStates |= SHIFT;
            }
            if ((keyDownStatus[17] != 0) || (keyDownStatus[162] != 0) || (keyDownStatus[163] != 0))
            {
                lockStates |= CONTROL;
            }
            if ((keyDownStatus[18] != 0) || (keyDownStatus[164] != 0) || (keyDownStatus[165] != 0))
            {
                lockStates |= ALT;
            }
            // Only the first down event of a key is buffered; further down events while it is held
            // just keep it marked down, leaving repeats to feedRepeat.
            if (keyCode >= 0 && keyCode < keyDownStatus.Count)
            {
                if (keyDownStatus[keyCode] == 0)
                {
                    int k = lockStates;
                    // SHIFT shifted left by 4 lands on the CAPS_LOCK bit, so the XOR is nonzero
                    // exactly when one of them is on: Shift alone or Caps Lock alone gives
                    // LETTER_SHIFT, both together gives lowercase.
                    if ((((k & SHIFT) << 4) ^ (k & CAPS_LOCK)) != 0)
                    {
                        k |= LETTER_SHIFT;
                    }
                    // Holding Shift clears NUM_LOCK, so numpad digits resolve through the
                    // unshifted table.
                    if ((k & SHIFT) != 0)
                    {
                        k &= ~NUM_LOCK;
                    }
                    keyboardBuffer.Add(keyCode);
                    shiftBuffer.Add(k);
                    lastHeldKeyCode = keyCode;
                    lastHeldShift = k;
                }
                keyDownStatus[keyCode] = 1;
            }
        }

        /// <summary>
        /// Releasing any key stops auto-repeat, even if it is not the key being repeated.
        /// </summary>
        public static void eventKeyUp (int keyCode)
        {
            if (keyCode >= 0 && keyCode < keyDownStatus.Count)
            {
                keyDownStatus[keyCode] = 0;
            }
            lastHeldKeyCode = 0;
        }

        /// <summary>
        /// Clears every down flag and resets repeat tracking, so the next press starts a fresh
        /// repeat delay.
        /// </summary>
        public static void cancelEventKeyDowns ()
        {
            for (int i = 0; i < keyDownStatus.Count; ++i)
            {
                keyDownStatus[i] = 0;
            }
            lastHeldKeyCode = 0;
            lastHeldRepped = -1;
        }

        /// <summary>
        /// Called with a running millisecond tick. The first call after a new key is held only
        /// records the start time; once 300 ms have passed since then, each call at least 25 ms
        /// after the previous repeat appends the held key and its shift word. Example: held from
        /// tick 1000, repeats at 1300, 1325, 1350 and so on, if called at least that often.
        /// </summary>
        public static void feedRepeat (int msTick)
        {
            if (lastHeldKeyCode != 0)
            {
                if (lastHeldRepped != lastHeldKeyCode)
                {
                    lastHeldRepped = lastHeldKeyCode;
                    lastHeldMS = msTick;
                    return;
                }
                if (msTick - lastHeldMS >= REPEAT_DELAY_MS)
                {
                    if (msTick - lastRepMS >= REPEAT_DELAY_RATE)
                    {
                        lastRepMS = msTick;
                        keyboardBuffer.Add(lastHeldKeyCode);
                        shiftBuffer.Add(lastHeldShift);
                        return;
                    }
                }
                return;
            }
            else
            {
                lastHeldMS = msTick;
                lastHeldRepped = -1; 
                return;
            }
        }

        /// <summary>
        /// Mouse values are copied into profile 1 on every call; controllers are read only when the
        /// pollIter countdown reaches zero, so with pollPeriod 15 they are sampled once every 15
        /// calls.
        /// </summary>
        public static void pollDevices ()
        {
            bool noEmpty = false;
            bool frameSkip = true;
            --pollIter;
            if (pollIter <= 0)
            {
                pollIter = pollPeriod;
                frameSkip = false;
            }
            for (int i = 0; i < idProfiles.Count; ++i)
            {
                InputDeviceProfile dp = idProfiles[i];
                if (dp.t != InputDeviceProfile.IDTypes.KEYBOARD)
                {
                    if (dp.t == InputDeviceProfile.IDTypes.MOUSE)
                    {
                        dp.axValue[0] = mouseX;
                        dp.axValue[1] = mouseY;
                        dp.axValue[2] = mWheel;
                        dp.buttonDown[0] = (mDownStatus[0] == 0) ? 0 : 1;
                        dp.buttonDown[1] = (mDownStatus[1] == 0) ? 0 : 1;
                        dp.buttonDown[2] = (mDownStatus[2] == 0) ? 0 : 1;
                    }
                    else if (dp.t == InputDeviceProfile.IDTypes.CONTROLLER)
                    {
                        if (frameSkip)
                            continue;
                        // Keeps retrying acquisition on each controller read until every
                        // controller has acquired successfully.
                        if (!isAcquired)
                        {
                            isAcquired = setAcquisitionMode(true);
                        }
                        JoystickState state;
                        try
                        {
                            // dIdx - 2 turns the profile's device index into its position in
                            // devGamepads, since keyboard and mouse occupy indices 0 and 1.
                            state = devGamepads[dp.dIdx - 2].GetCurrentState();
                        }
                        catch (SharpDX.SharpDXException e)
                        {
                            Console.WriteLine(e.ToString());
                            // On a read failure the device is reacquired and read once more; if
                            // that fails the device is skipped for this call and pollPeriod is set
                            // to 600, which takes effect when the countdown next resets.
                            try
                            {
                                devGamepads[dp.dIdx - 2].Acquire();
                                state = devGamepads[dp.dIdx - 2].GetCurrentState();
                                isAcquired = true;
                            }
                            catch (SharpDX.SharpDXException e1)
                            {
                                failedReacquire = true;
                                pollPeriod = 600;
                                Console.WriteLine(e1.ToString());
                                continue;
                            }
                        }
                        // noEmpty is shared by all controllers within one call, so activity on any
                        // controller read earlier in the loop also keeps later ones at full rate.
                        bool[] buttons = state.Buttons;
                        for (int b = 0; b < buttons.Length && b < dp.numButtons; ++b)
                        {
                            dp.buttonDown[b] = (buttons[b] ? 1 : 0);
                            if (buttons[b] == true)
                                noEmpty = true;
                        }
                        int[] pov = state.PointOfViewControllers;
                        for (int p = 0; p < pov.Length && p < dp.numPOVs; ++p)
                        {
                            int p2 = pov[p];
                            int px = 0;
                            int py = 0;
                            // DirectInput reports a POV in hundredths of a degree clockwise from
                            // up, with -1 or 65535 meaning centred. The ranges overlap at the
                            // diagonals: 4500 gives px = 1 and py = -1 (up-right), 13500 gives px
                            // = 1 and py = 1.
                            if (p2 != -1 && p2 != 65535)
                            {
                                if (p2 >= 4500 && p2 <= 13500)
                                    px = 1;
                                if (p2 >= 22500 && p2 <= 31500)
                                    px = -1;
                                if (p2 >= 13500 && p2 <= 22500)
                                    py = 1;
                                if (p2 <= 4500 || p2 >= 31500)
                                    py = -1;
                                noEmpty = true;
                            }
                            dp.povDX[p] = px;
                            dp.povDY[p] = py;
                        }
                        dp.axValue[0] = state.X;
                        dp.axValue[1] = state.Y;
                        dp.axValue[2] = state.Z;
                        dp.axValue[3] = state.RotationX;
                        dp.axValue[4] = state.RotationY;
                        // Any pressed button or deflected POV restores reading on every call at
                        // once. Each idle controller read adds one to pollEmptyCount, and after
                        // 600 of them the period steps to 4, then on the next 600 to 15.
                        if (noEmpty)
                        {
                            pollEmptyCount = 0;
                            pollPeriod = 1;
                            pollIter = 1;
                        }
                        else
                        {
                            ++pollEmptyCount;
                            if (pollEmptyCount >= 600)
                            {
                                pollEmptyCount = 0;
                                if (pollPeriod < 4)
                                    pollPeriod = 4;
                                else
                                    pollPeriod = 15;
                            }
                        }
                    }
                }
            }
            // Each event is queued as three parallel entries on Statement (callback ID, null, and
            // an event kind 0–3 for press, release, move, wheel), so the three lists must grow
            // together.
            if (mPressedCallbackID != 0 && recvMDown) {
                Statement.callbackPending.Add(mPressedCallbackID);
                Statement.ctrlPending.Add(null);
                Statement.cValuePending.Add(0);
            }
            if (mReleasedCallbackID != 0 && recvMUp) {
                Statement.callbackPending.Add(mReleasedCallbackID);
                Statement.ctrlPending.Add(null);
                Statement.cValuePending.Add(1);
            }
            if (mMoveCallbackID != 0 && recvMMove) {
                Statement.callbackPending.Add(mMoveCallbackID);
                Statement.ctrlPending.Add(null);
                Statement.cValuePending.Add(2);
            }
            if (mWheelCallbackID != 0 && recvMWheel) {
                Statement.callbackPending.Add(mWheelCallbackID);
                Statement.ctrlPending.Add(null);
                Statement.cValuePending.Add(3);
            }
            // Event flags are cleared on every call, even when no callback was registered, so
            // events are never queued later.
            recvMDown = recvMUp = recvMMove = recvMWheel = false;
        }
    }
}
