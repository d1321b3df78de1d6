/*
 * Exposes a sound library to a script interpreter. Each Play_ handler reads its arguments from the
 * interpreter stack above Statement.sp through the GET_ helpers. It then changes the shared static
 * Fx channel table or Fx-wide settings, and hands any result back through Statement.rValue with
 * RETURN. initPlayFuncs registers the handlers and sets up the volume table, the mix buffer, the
 * sample rate and a DirectSound buffer sized in whole mix increments. Play_initPlay copies the
 * script's settings, preloads instruments and creates the channels before it turns soundOn on.
 * processSound is called repeatedly: each pass mixes one increment of every channel ahead of the
 * play cursor, and the buffer stops after a run of idle passes, while shutDown releases the
 * DirectSound objects.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SharpDX.DirectSound;

using SelteTec;


namespace LanreLio {

    //  This file encapsulates the "Play" function library; including both the syntax and
    //  direct library access. Direct library access will be useful for non-PyDweeb applications.
    public class Play {

       /// <summary>
       /// Created in initPlayFuncs with a cooperative level tied to the given form's handle, and
       /// disposed in shutDown.
       /// </summary>
       public static DirectSound dsDevice = null;

       /// <summary>
       /// Looping 16-bit stereo buffer. processSound fills it one mix increment at a time and
       /// starts or stops it; shutDown stops and disposes it.
       /// </summary>
       public static SecondarySoundBuffer dsSecondaryBuf = null;

       /// <summary>
       /// Stereo frames mixed per processSound pass. targetSampleArray holds twice this many
       /// shorts, one for each side.
       /// </summary>
       public const int MIX_BUFFER_SIZE = 4096;

       /// <summary>
       /// True while the secondary buffer is looping. It is set after the first write of a cold
       /// start and cleared when processSound stops the buffer after idling.
       /// </summary>
       public static bool playActive = false;

       /// <summary>
       /// Set by playSingle and playRep, and cleared at the end of every processSound mix pass.
       /// </summary>
       public static bool playUpdated = false;
       //NOTE: sample period assumed to be 1/44100 sec.

                                                               //  Playback settings
       public static bool soundOn = false;

       /// <summary>
       /// processSound calls economizeQueue on every channel each time reloadQueueCount wraps at
       /// this value, which means once every 100 mix passes.
       /// </summary>
       public const int RELOAD_CHECK_FREQUENCY = 100;

       /// <summary>
       /// Incremented before it is tested, so it reads 0 only on the pass where it has just
       /// wrapped, and that pass is the one that economizes queues.
       /// </summary>
       public static int reloadQueueCount = 0;

       /// <summary>
       /// Each idle pass still writes 4096 frames, so the buffer stops after 128 × 4096 = 524288
       /// frames of silence, about 11.9 s at 44100 Hz.
       /// </summary>
       public const int IDLE_SOUND_THRESHOLD = 128;

       /// <summary>
       /// Counts consecutive mix passes with no channel playing. Any pass with sound resets it to
       /// 0.
       /// </summary>
       public static int idleSoundCount = 0;

       /// <summary>
       /// Channel preference passed to Fx.getFreeChannel when a play call gives -1 as its channel.
       /// Play_initPlay replaces it when DEFAULT_NEW_CHANNEL is present.
       /// </summary>
       public static int defaultNewChannel = 9;


       /// <summary>
       /// Settings dictionary that getPlayInfo reads and setPlayInfo writes. It is null until
       /// Play_initPlay builds it.
       /// </summary>
       public static PDDict playAttributes;

       /// <summary>
       /// Interleaved stereo output for one increment: 4096 × 2 = 8192 shorts, filled by
       /// Fx.xFerMixBuffer and copied into the secondary buffer.
       /// </summary>
       public static short[] targetSampleArray;

       /// <summary>
       /// Frames in the secondary buffer, rounded down to a multiple of MIX_BUFFER_SIZE:
       /// floor(44100 / 4096) = 10, so 10 × 4096 = 40960 frames.
       /// </summary>
       public static int dsSampleSize;
       /// <summary>
       /// Size in bytes: 40960 frames × BlockAlign 4 (two 16-bit samples) = 163840 bytes.
       /// </summary>
       public static int dsBufferSize;
       /// <summary>
       /// Bytes per mix increment: 4096 × 4 = 16384, so the buffer holds exactly 10 increments.
       /// </summary>
       public static int dsMixIncSize;

       /// <summary>
       /// Byte offset of the next increment to write. It advances by dsMixIncSize and wraps to 0 at
       /// dsBufferSize, so it is always a whole multiple of dsMixIncSize.
       /// </summary>
       public static int savedWriteLoc;


       /// <summary>
       /// Argument n of the current builtin call sits at Statement.stack[Statement.sp + n]. The R
       /// helpers return the register itself, so a caller can also write back into that slot.
       /// </summary>
       public static Register GET_R1() { return Statement.stack[Statement.sp + 1]; }
       public static Register GET_R2() { return Statement.stack[Statement.sp + 2]; }

       /// <summary>
       /// Reads the raw integer field. The F helpers below convert through forceFloat instead.
       /// </summary>
       public static int GET_I1() { return Statement.stack[Statement.sp + 1].i; }
       public static int GET_I2() { return Statement.stack[Statement.sp + 2].i; }
       public static int GET_I3() { return Statement.stack[Statement.sp + 3].i; }
       public static int GET_I4() { return Statement.stack[Statement.sp + 4].i; }
       public static int GET_I5() { return Statement.stack[Statement.sp + 5].i; }
       public static int GET_I6() { return Statement.stack[Statement.sp + 6].i; }


       public static double GET_F1() { return Statement.stack[Statement.sp + 1].forceFloat(); }
       public static double GET_F2() { return Statement.stack[Statement.sp + 2].forceFloat(); }
       public static double GET_F3() { return Statement.stack[Statement.sp + 3].forceFloat(); }
       public static double GET_F4() { return Statement.stack[Statement.sp + 4].forceFloat(); }
       public static double GET_F5() { return Statement.stack[Statement.sp + 5].forceFloat(); }


       public static String GET_S1() { return Statement.stack[Statement.sp + 1].s; }
       public static String GET_S2() { return Statement.stack[Statement.sp + 2].s; }


       public static PDList GET_L1() { return Statement.stack[Statement.sp + 1].asList(); }
       public static PDList GET_L2() { return Statement.stack[Statement.sp + 2].asList(); }

       public static PDDict GET_D1() { return Statement.stack[Statement.sp + 1].asDict(); }
       public static PDDict GET_D3() { return Statement.stack[Statement.sp + 3].asDict(); }


       /// <summary>
       /// Each overload stores the handler's result in the shared Statement.rValue register with
       /// the matching type.
       /// </summary>
       public static void RETURN(Int32 i) { Statement.rValue.setInt(i); }

       public static void RETURN(Double f) { Statement.rValue.setFloat(f); }

       public static void RETURN(String s) { Statement.rValue.setString(s); }

       public static void RETURN(PDList l) { Statement.rValue.setList(l); }

       public static void RETURN(PDDict d) { Statement.rValue.setDict(d); }

       public static void RETURN(PDInst inst) { Statement.rValue.setInst(inst); }

       /// <summary>
       /// The keys are copied into a new dictionary, so setPlayInfo adds or replaces entries here
       /// and not in the caller's dictionary. The values themselves are shared, not cloned.
       /// </summary>
       public static void Play_initPlay() {

          // Initialize sound system
          PDDict inpDict = GET_D1();

          // Creates "copy"
          playAttributes = new PDDict();
          foreach (String k in inpDict.d.Keys) playAttributes.d[k] = inpDict.d[k];

          //  Preload default instruments
          Fx.defaultInstrumentNames = new List<String>();
          // Names and instruments are appended in step, so index i of defaultInstrumentNames
          // matches index i of defaultInstrumentSet. A resource that is not a PlayInstrument is
          // stored as null by the as cast.
          Fx.defaultInstrumentSet = new List<PlayInstrument>();
          if (playAttributes.d.ContainsKey("DEFAULT_INSTRUMENTS")) {
             PDList defList = (playAttributes.d["DEFAULT_INSTRUMENTS"] as PDList);
             for (int i = 0; i < defList.len; i++) {
                String instRName = defList.getString(i);

                Fx.defaultInstrumentSet.Add(DOMRes.resources[instRName] as PlayInstrument);
                Fx.defaultInstrumentNames.Add(instRName);
             }
          }

          //  Preload default percussion
          if (playAttributes.d.ContainsKey("DEFAULT_PERCUSSION")) {
             PDList defList = playAttributes.d["DEFAULT_PERCUSSION"] as PDList;
             for (int i = 0; i < defList.len; i++) {
                // Slot i gets the i-th name. internalSetPercussionInstrument grows
                // Fx.percussionSet to fit.
                internalSetPercussionInstrument(i, defList.getString(i));
             }
          }

          //  Load Play defaults, if any exist
          if (playAttributes.d.ContainsKey("DEFAULT_NEW_CHANNEL")) {

             // When the key is absent this block is skipped and defaultNewChannel keeps its
             // current value.
             defaultNewChannel = playAttributes.getInt("DEFAULT_NEW_CHANNEL", 9);
          }

          //  Initialize the virtual channels
          for (int i = 0; i < Fx.MAX_CHANNEL; i++) Fx.fxEnv.Add(new Fx(i));

          // Set only after the channels exist, because processSound returns at once until this
          // flag is true.
          soundOn = true;
       }


       /// <summary>
       /// Looks up the key in playAttributes and returns a stored int, double or string as that
       /// type. A missing key sets rValue to null.
       /// </summary>
       public static void Play_getPlayInfo() {

          String key = GET_S1();

          if (playAttributes.d.ContainsKey(key)) {
             Object valObj = playAttributes.d[key];

             if (valObj is Int32) { RETURN((Int32)valObj); return; }
             if (valObj is Double) { RETURN((Double)valObj); return; }
             if (valObj is String) { RETURN(valObj as String); return; }
          }
          else {
             Statement.rValue.setNull();
          }
       }


       /// <summary>
       /// Stores only int, float and string registers, the same three types getPlayInfo returns.
       /// Any other type leaves the dictionary unchanged.
       /// </summary>
       public static void Play_setPlayInfo() {

          String key = GET_S1();
          Register val = GET_R2();

          if (val.typeID == KW.tInt) { playAttributes.d[key] = val.i; return; }
          if (val.typeID == KW.tFloat) { playAttributes.d[key] = val.f; return; }
          if (val.typeID == KW.tStr) { playAttributes.d[key] = val.s; return; }
       }



       public static void Play_setOctaveRange() {
          int minOct =       GET_I1();
          int maxOct =       GET_I2();
          int targetType =   GET_I3();

          //  0 -> INSTRUMENT		- both
          //  1 -> RELATIVE			- relative only
          //  2 -> ABSOLUTE			- absolute only

          if (targetType <= 1) {
             Fx.relOctaveMin = minOct;
             Fx.relOctaveMax = maxOct;
          }

          // Any type except 1, including values above 2, updates the absolute range. A negative
          // type also passes the <= 1 test, so it updates both ranges.
          if (targetType != 1) {
             Fx.absOctaveMin = minOct;
             Fx.absOctaveMax = maxOct;
          }
       }


       public static void Play_stopAll() { Fx.stopAllChannels(); }


       /// <summary>
       /// Stops an inclusive channel range. For example, (3, -1) stops channel 3 only, (2, 5) stops
       /// channels 2 to 5, and a ch2 below ch stops nothing.
       /// </summary>
       public static void Play_stopChannel() {
          int ch =       GET_I1();
          int ch2 =      GET_I2();

          // ch2 of -1 means a single channel. Channels past the last one are skipped rather than
          // indexed.
          if (ch2 == -1) ch2 = ch;

          while (ch <= ch2 && ch < Fx.MAX_CHANNEL) Fx.fxEnv[ch++].stopChannel();
       }


       /// <summary>
       /// Returns 1 for any state other than FX_DORMANT and 0 otherwise. The channel index is used
       /// unchecked.
       /// </summary>
       public static void Play_isChannelPlaying() {

          int chID = GET_I1();

          RETURN(Fx.fxEnv[chID].eState == Fx.States.FX_DORMANT ? 0 : 1);
       }


       /// <summary>
       /// Returns true at the first channel that is not dormant. The result is false only when
       /// every channel is dormant.
       /// </summary>
       public static Boolean testIsAnyChannelPlaying() {

          for (int i = 0; i < Fx.MAX_CHANNEL; i++) {
             if (Fx.fxEnv[i].eState != Fx.States.FX_DORMANT) return true;
          }
          return false;
       }


       public static void Play_isAnyChannelPlaying() {

          RETURN(testIsAnyChannelPlaying() ? 1 : 0);
       }



       /// <summary>
       /// Checks a string name in this order: a leading "?" is queued as text; a name already in
       /// namedSamples is played on ch; a PlayInstrument resource is cached and played; a string
       /// resource has its text queued; any other string is queued as given. An int plays a
       /// percussion note on ch. The queue branches pass -1, -1 rather than ch, yet the resolved ch
       /// is still returned.
       /// </summary>
       public static void Play_playSingle() {
          Register inpName =  GET_R1();
          int ch =     GET_I2();

          // A channel of -1 asks Fx.getFreeChannel for one, using defaultNewChannel as the
          // preference.
          if (ch == -1) ch = Fx.getFreeChannel(defaultNewChannel);

          if (inpName.typeID == KW.tStr) {

             if (inpName.s.StartsWith("?")) {
                Fx.add2Queues(inpName.s, -1, -1);
             }
             else if (Fx.namedSamples.ContainsKey(inpName.s)) {

                // The second argument is the sample's length in seconds.
                Fx.fxEnv[ch].playNamedSample(inpName.s, Fx.namedSamples[inpName.s].samples.Length / Fx.SR);
             }
             else if (DOMRes.resources.ContainsKey(inpName.s)) {
                Object iMix = DOMRes.resources[inpName.s];

                if (iMix is PlayInstrument) {
                   // Caching the instrument sends later calls with this name down the namedSamples
                   // branch.
                   Fx.namedSamples[inpName.s] = iMix as PlayInstrument;

                   Fx.fxEnv[ch].playNamedSample(inpName.s, Fx.namedSamples[inpName.s].samples.Length / Fx.SR);
                }
                else if (iMix is String) {
                   Fx.add2Queues(iMix as String, -1, -1);
                }
             }
             else {
                Fx.add2Queues(inpName.s, -1, -1);
             }
          }
          else if (inpName.typeID == KW.tInt) {

             Fx.fxEnv[ch].percussionNote(inpName.i);
          }

          playUpdated = true;
          RETURN(ch);
       }


       /// <summary>
       /// Plays like playSingle, then marks the channel to repeat with the given marker count. The
       /// first argument passes through to playSingle unchanged.
       /// </summary>
       public static void Play_playRep() {
          int inpName =     GET_I2();
          int markerCount = GET_I3();

          if (inpName == -1) inpName = Fx.getFreeChannel(defaultNewChannel);
          // Writing the resolved channel back into argument slot 2 makes playSingle use this
          // channel instead of choosing another. autoRepeat is then set on that same channel.
          Statement.stack[Statement.sp + 2].i = inpName;
          Play_playSingle();

          Fx.fxEnv[inpName].autoRepeat = true;
          Fx.fxEnv[inpName].repMarkerCount = markerCount;

          playUpdated = true;
          RETURN(inpName);
       }


       /// <summary>
       /// Argument ch = -1 selects every channel; otherwise ch2 = -1 selects only ch.
       /// establishVolume stages a linear multiplier and a table position from the value in the
       /// given measure, and every selected channel takes both.
       /// </summary>
       public static void Play_setVolume() {
          Register vol =     GET_R1();
          int      measure = GET_I2();
          int      ch =      GET_I3();
          int      ch2 =     GET_I4();

          // ch of -1 means all channels. ch2 of -1 means only ch.
          if (ch == -1) {
             ch = 0;
             ch2 = Fx.MAX_CHANNEL - 1;
          }
          else if (ch2 == -1) ch2 = ch;

          Fx.establishVolume(vol.o, (Fx.VolMeasures)measure);

          while (ch <= ch2) {
             Fx.fxEnv[ch].masterVolMultiplier =  Fx.stagedVolumeLinear;
             Fx.fxEnv[ch].masterVolPos =         Fx.stagedVolumePos;
             // Setting the target to the new position replaces any target that volumeFade left on
             // this channel.
             Fx.fxEnv[ch].masterVolPosTarget =   Fx.stagedVolumePos;
             // The effective base level is the table entry at the channel's own baseVolPos times
             // the new master multiplier.
             Fx.fxEnv[ch].baseVolMultiplier =    Fx.volume_table[(Int32)Fx.fxEnv[ch].baseVolPos] * Fx.fxEnv[ch].masterVolMultiplier;
             ch++;
          }
       }


       /// <summary>
       /// Stages the channel's linear multiplier and converts it into the requested measure. This
       /// overwrites the staged values that setVolume and volumeFade also use.
       /// </summary>
       public static void Play_getVolume() {
          int      ch = GET_I1();
          int      volMeasure = GET_I2();

          Fx.establishVolume(Fx.fxEnv[ch].masterVolMultiplier, Fx.VolMeasures.VM_LINEAR);

          RETURN(Fx.convertVolume((Fx.VolMeasures)volMeasure));
       }


       /// <summary>
       /// Measure 2 moves the table position by whole steps, clipped to 0..50; for example, 45 + 10
       /// gives 50. Measure 0 adds a linear amount clipped to 0..1. Measure 3 adds amt/127, so +127
       /// adds 1.0. Any other measure treats amt as decibels.
       /// </summary>
       public static void Play_adjustVolume() {
          int      ch =        GET_I1();
          Register amt =       GET_R2();
          int      measure =   GET_I3();

          Fx fxU = Fx.fxEnv[ch];

          if (measure == 2) {

             fxU.masterVolPos = Fx.clipVal(fxU.masterVolPos + amt.i, 0, 50);
             fxU.masterVolMultiplier = Fx.volume_table[(Int32)fxU.masterVolPos];
          }
          else if (measure == 0) {

             fxU.masterVolMultiplier = Fx.clipVal(fxU.masterVolMultiplier + amt.forceFloat(), 0.0, 1.0);
             Fx.establishVolume(fxU.masterVolMultiplier, Fx.VolMeasures.VM_LINEAR);
             fxU.masterVolPos = Fx.stagedVolumePos;
          }
          else if (measure == 3) {

             fxU.masterVolMultiplier = Fx.clipVal(fxU.masterVolMultiplier + amt.i / 127.0, 0.0, 1.0);
             Fx.establishVolume(fxU.masterVolMultiplier, Fx.VolMeasures.VM_LINEAR);
             fxU.masterVolPos = Fx.stagedVolumePos;
          }
          else {
             // The dB value is written back into the argument register and capped at 80. For
             // example, -6 dB multiplies the level by 10^(-6/20) ≈ 0.501 before clipping to 0..1.
             amt.f = Fx.clipVal(amt.forceFloat(), -1.0E+50, 80.0);
             fxU.masterVolMultiplier = Fx.clipVal(fxU.masterVolMultiplier * Math.Pow(10.0, amt.f / 20.0), 0.0, 1.0);
             Fx.establishVolume(fxU.masterVolMultiplier, Fx.VolMeasures.VM_LINEAR);
             fxU.masterVolPos = Fx.stagedVolumePos;
          }

          // Keeps the fade target equal to the new position and rebuilds the base level from it,
          // the same as setVolume.
          fxU.masterVolPosTarget = fxU.masterVolPos;
          fxU.baseVolMultiplier = Fx.volume_table[(Int32)fxU.baseVolPos] * fxU.masterVolMultiplier;
       }


       /// <summary>
       /// Each selected channel stores ASSUMED_TEMPO / tempo. A tempo equal to ASSUMED_TEMPO gives
       /// 1, and twice that tempo gives 0.5. Fx.tempoPos records the value once, whatever the
       /// channel range.
       /// </summary>
       public static void Play_setTempo() {
          double tempoPer =    GET_R1().forceFloat();
          int    ch =          GET_I2();
          int    ch2 =         GET_I3();

          if (ch == -1) {
             ch = 0;
             ch2 = Fx.MAX_CHANNEL - 1;
          }
          else if (ch2 == -1) ch2 = ch;

          Fx.tempoPos = tempoPer;
          while (ch <= ch2) {
             Fx.fxEnv[ch].tempoMultiplier = Fx.ASSUMED_TEMPO / tempoPer;
             ch++;
          }
       }


       /// <summary>
       /// Turns the stored multiplier back into a tempo with the same division used by setTempo.
       /// </summary>
       public static void Play_getTempo() {
          int ch = GET_I1();
          RETURN(Fx.ASSUMED_TEMPO / Fx.fxEnv[ch].tempoMultiplier);
       }


       /// <summary>
       /// Converts each channel's multiplier back to a tempo, adds the adjustment and converts
       /// again. A channel at multiplier 1 with an adjustment of 10 ends at ASSUMED_TEMPO /
       /// (ASSUMED_TEMPO + 10).
       /// </summary>
       public static void Play_adjustTempo() {
          double tempoAdj =    GET_R1().forceFloat();
          int    ch =          GET_I2();
          int    ch2 =         GET_I3();

          if (ch == -1) {
             ch = 0;
             ch2 = Fx.MAX_CHANNEL - 1;
          }
          else if (ch2 == -1) ch2 = ch;

          Fx.tempoPos += tempoAdj;
          while (ch <= ch2) {
             double A = Fx.ASSUMED_TEMPO / Fx.fxEnv[ch].tempoMultiplier;
             A += tempoAdj;
             Fx.fxEnv[ch].tempoMultiplier = Fx.ASSUMED_TEMPO / A;
             ch++;
          }
       }


       /// <summary>
       /// Only the side opposite the pan is reduced. For example, 0.25 gives left 0.75 and right
       /// 1.0, -0.5 gives left 1.0 and right 0.5, and 0 leaves both at 1.0.
       /// </summary>
       public static void Play_setPan() {

          double panValue = GET_R1().forceFloat();
          int    ch =       GET_I2();
          int    ch2 =      GET_I3();

          if (ch == -1) {
             ch = 0;
             ch2 = Fx.MAX_CHANNEL - 1;
          }
          else if (ch2 == -1) ch2 = ch;

          double lPanFrac = (panValue <= 0) ? 1.0 : (1.0 - panValue);
          double rPanFrac = (panValue >= 0) ? 1.0 : (1.0 + panValue);

          while (ch <= ch2) {
             Fx.fxEnv[ch].panValue = panValue;
             Fx.fxEnv[ch].lPanFrac = lPanFrac;
             Fx.fxEnv[ch].rPanFrac = rPanFrac;
             ch++;
          }
       }


       public static void Play_fullReset() {

          Fx.fullReset();
       }


       /// <summary>
       /// Stores the same key value on every channel in the range. The ch and ch2 rules are the
       /// same as in setTempo.
       /// </summary>
       public static void Play_keyChange() {
          int    keyVal =   GET_I1();
          int    ch =       GET_I2();
          int    ch2 =      GET_I3();

          if (ch == -1) {
             ch = 0;
             ch2 = Fx.MAX_CHANNEL - 1;
          }
          else if (ch2 == -1) ch2 = ch;

          while (ch <= ch2) Fx.fxEnv[ch++].keyChange = keyVal;
       }


       /// <summary>
       /// Stores the new A reference and its ratio to 440. For example, 432 gives a multiplier of
       /// 432 / 440 ≈ 0.9818.
       /// </summary>
       public static void Play_setAStandard() {
          Fx.aStandardMult = (Fx.aStandard = GET_R1().forceFloat()) / 440.0;
       }


       /// <summary>
       /// Stores the raw bend amount and an exponential multiplier of it. An amount of 0 gives a
       /// multiplier of exactly 1.
       /// </summary>
       public static void Play_setPitchBend() {
          int    ch =    GET_I1();
          double amt =   GET_R2().forceFloat();

          Fx.fxEnv[ch].pitchBendPos = amt;
          Fx.fxEnv[ch].pitchBendMult = Math.Exp(amt * 0.05776226093);
       }


       /// <summary>
       /// advStep is the ratio of the requested frequency to the channel's sampleFreq. For example,
       /// 523.25 Hz on a sample at 261.625 Hz gives 2.0.
       /// </summary>
       public static void Play_setFreq() {
          int    ch =    GET_I1();
          double freq =  GET_R2().forceFloat();

          Fx.fxEnv[ch].coreFreq = freq;
          Fx.fxEnv[ch].advStep = freq / Fx.fxEnv[ch].sampleFreq;
       }


       public static void Play_getFreq() {
          int ch = GET_I1();
          RETURN(Fx.fxEnv[ch].coreFreq);
       }


       /// <summary>
       /// Checks the namedSamples cache first, then DOMRes resources, caching a PlayInstrument it
       /// finds there. An unknown name or a resource that is not an instrument leaves the channel
       /// unchanged.
       /// </summary>
       public static void Play_setInstrument() {
          int    ch =    GET_I1();
          String iName = GET_S2();
          int    iConv = GET_I3();

          if (Fx.namedSamples.ContainsKey(iName)) {
             Fx.fxEnv[ch].setInstrument(Fx.namedSamples[iName], iConv);
          }
          else if (DOMRes.resources.ContainsKey(iName)) {
             Object iMix = DOMRes.resources[iName];

             if (iMix is PlayInstrument) {
                Fx.namedSamples[iName] = iMix as PlayInstrument;
                Fx.fxEnv[ch].setInstrument(iMix as PlayInstrument, iConv);
             }
          }
       }


       /// <summary>
       /// Pads the list with nulls until pSlot is a valid index, even when rName is null. For
       /// example, slot 5 on an empty list adds six nulls.
       /// </summary>
       public static void internalSetPercussionInstrument(int pSlot, String rName) {

          while (Fx.percussionSet.Count <= pSlot) Fx.percussionSet.Add(null);

          if (rName == null) return;

          if (Fx.namedSamples.ContainsKey(rName)) {
             Fx.percussionSet[pSlot] = Fx.namedSamples[rName];
          }
          else if (DOMRes.resources.ContainsKey(rName)) {
             Object iMix = DOMRes.resources[rName];

             if (iMix is PlayInstrument) {
                Fx.namedSamples[rName] = iMix as PlayInstrument;
                Fx.percussionSet[pSlot] = iMix as PlayInstrument;
             }
          }
       }



       public static void Play_setPercussionInstrument() {
          int    pSlot = GET_I1();
          String rName = GET_S2();

          internalSetPercussionInstrument(pSlot, rName);
       }


       /// <summary>
       /// Copies the source instrument, applies each key present in d and stores the result under
       /// rNameDest. If the source name is not a resource, nothing happens. The result goes into
       /// DOMRes.resources only, so an entry already cached in namedSamples under rNameDest is
       /// still found first by playSingle and setInstrument.
       /// </summary>
       public static void internalModInstrument(String rNameSrc, String rNameDest, PDDict d) {

          if (!DOMRes.resources.ContainsKey(rNameSrc)) return;

          PlayInstrument iMod = new PlayInstrument(DOMRes.resources[rNameSrc] as PlayInstrument);
          // Each key assigns iFlags rather than combining flags, so the last matching key in this
          // fixed order decides. For example, AR together with VIBRATO_RATE ends with EVERYTHING.
          // With no matching key, the copied flags stay.
          if (d.d.ContainsKey("SUSTAIN_START")) {
             iMod.iFlags = PlayInstrument.Flags.FREQ_PROFILE_ONLY;

             iMod.sustainStart = d.getInt("SUSTAIN_START", 0);
          }
          if (d.d.ContainsKey("STORED_CYCLES")) {
             iMod.iFlags = PlayInstrument.Flags.FREQ_PROFILE_ONLY;

             iMod.storedCycles = d.getInt("STORED_CYCLES", 1);
          }
          if (d.d.ContainsKey("FREQ")) {
             iMod.iFlags = PlayInstrument.Flags.FREQ_PROFILE_ONLY;

             iMod.freq = d.getFloat("FREQ", 261.625565);
          }
          if (d.d.ContainsKey("LOW_FREQ")) {
             iMod.iFlags = PlayInstrument.Flags.FREQ_PROFILE_ONLY;

             iMod.lowFreq = d.getFloat("LOW_FREQ", 1);
          }
          if (d.d.ContainsKey("HIGH_FREQ")) {
             iMod.iFlags = PlayInstrument.Flags.FREQ_PROFILE_ONLY;

             iMod.highFreq = d.getFloat("HIGH_FREQ", 44100);
          }
          if (d.d.ContainsKey("AR")) {
             iMod.iFlags = PlayInstrument.Flags.STD_ENVELOPE;

             iMod.attackRate = d.getFloat("AR", 1102.5);
          }
          if (d.d.ContainsKey("DR")) {
             iMod.iFlags = PlayInstrument.Flags.STD_ENVELOPE;

             iMod.decayRate = d.getFloat("DR", 0);
          }
          if (d.d.ContainsKey("RR")) {
             iMod.iFlags = PlayInstrument.Flags.STD_ENVELOPE;

             iMod.releaseRate = d.getFloat("RR", 220.5);
          }
          if (d.d.ContainsKey("SL")) {
             iMod.iFlags = PlayInstrument.Flags.STD_ENVELOPE;

             iMod.sustainLevel = d.getFloat("SL", 1);
          }
          if (d.d.ContainsKey("ECHO_MULT")) {
             iMod.iFlags = PlayInstrument.Flags.STD_ENVELOPE_ECHO;

             iMod.echoMultiplier = d.getFloat("ECHO_MULT", 0);
          }
          if (d.d.ContainsKey("ECHO_DELAY")) {
             iMod.iFlags = PlayInstrument.Flags.STD_ENVELOPE_ECHO;

             iMod.echoDelay = d.getFloat("ECHO_DELAY", 0);
          }
          if (d.d.ContainsKey("VIBRATO_WF")) {
             iMod.iFlags = PlayInstrument.Flags.EVERYTHING;

             iMod.vibratoWF = d.getInt("VIBRATO_WF", -1);
          }
          if (d.d.ContainsKey("VIBRATO_AMP")) {
             iMod.iFlags = PlayInstrument.Flags.EVERYTHING;

             iMod.vibratoAmpFrac = d.getFloat("VIBRATO_AMP", 0.0);
          }
          if (d.d.ContainsKey("VIBRATO_RATE")) {
             iMod.iFlags = PlayInstrument.Flags.EVERYTHING;

             iMod.vibratoRate = d.getFloat("VIBRATO_RATE", 0.0);
          }
          if (d.d.ContainsKey("TREMOLO_WF")) {
             iMod.iFlags = PlayInstrument.Flags.EVERYTHING;

             iMod.tremoloWF = d.getInt("TREMOLO_WF", -1);
          }
          if (d.d.ContainsKey("TREMOLO_AMP")) {
             iMod.iFlags = PlayInstrument.Flags.EVERYTHING;

             iMod.tremoloAmpFrac = d.getFloat("TREMOLO_AMP", 0.0);
          }
          if (d.d.ContainsKey("TREMOLO_RATE")) {
             iMod.iFlags = PlayInstrument.Flags.EVERYTHING;

             iMod.tremoloRate = d.getFloat("TREMOLO_RATE", 0.0);
          }

          // A destination equal to the source replaces the original resource with the modified
          // copy.
          DOMRes.resources[rNameDest] = iMod;
       }


       public static void Play_modInstrument() {
          String rNameSrc =  GET_S1();
          String rNameDest = GET_S2();
          PDDict d =         GET_D3();

          internalModInstrument(rNameSrc, rNameDest, d);
       }


       /// <summary>
       /// The converted duration is truncated and used as a count of samples. It applies only while
       /// samplesLeft is above releaseTrigger, and it moves the attack and decay triggers to the
       /// same count.
       /// </summary>
       public static void Play_setSustainDuration() {
          int    ch =     GET_I1();
          double value =  GET_R2().forceFloat();
          int    measure =GET_I3();

          value = Fx.convertDuration(value, (Fx.DurMeasures)measure);

          Fx fxU = Fx.fxEnv[ch];
          if (fxU.samplesLeft > fxU.releaseTrigger) {
             fxU.samplesLeft = (Int32)value;
             fxU.attackTrigger = fxU.samplesLeft;
             fxU.decayTrigger = fxU.samplesLeft;
          }
       }


       /// <summary>
       /// Enables a single retrigger, with a timeout equal to the truncated converted duration.
       /// </summary>
       public static void Play_setNoteRetrigger() {
          int    ch =        GET_I1();
          double value =     GET_R2().forceFloat();
          int    measure =   GET_I3();

          value = Fx.convertDuration(value, (Fx.DurMeasures)measure);

          Fx fxU = Fx.fxEnv[ch];
          fxU.retriggerCount = 1;
          fxU.retriggerTimeout = (Int32)value;
       }


       /// <summary>
       /// The step per sample is rate scaled by SR_PREF_RATIO / 44100. The wave form number is cast
       /// straight to Fx.WarbleTypes.
       /// </summary>
       public static void Play_setVibrato() {
          int    ch =        GET_I1();
          int    wf =        GET_I2();
          double ampFrac =   GET_F3();
          double rate =      GET_F4();

          Fx fxU = Fx.fxEnv[ch];
          fxU.vibratoWF = (Fx.WarbleTypes)wf;
          fxU.vibratoAmpFrac = ampFrac;
          fxU.vibratoAdvStep = ((Fx.SR_PREF_RATIO / 44100.0) * rate);
       }


       /// <summary>
       /// Same computation as setVibrato, applied to the tremolo fields.
       /// </summary>
       public static void Play_setTremolo() {
          int    ch =        GET_I1();
          int    wf =        GET_I2();
          double ampFrac =   GET_F3();
          double rate =      GET_F4();

          Fx fxU = Fx.fxEnv[ch];
          fxU.tremoloWF = (Fx.WarbleTypes)wf;
          fxU.tremoloAmpFrac = ampFrac;
          fxU.tremoloAdvStep = ((Fx.SR_PREF_RATIO / 44100.0) * rate);
       }


       /// <summary>
       /// Step 0 is the channel's current advStep. Nonzero amounts are frequencies divided by
       /// sampleFreq. (0, 0) sets arpTime to 0; (0, b) gives two steps, base and b; (a, 0) gives
       /// base and a; (a, b) gives three steps.
       /// </summary>
       public static void Play_setArpeggio() {
          int    ch =         GET_I1();
          double amt1 =       GET_F2();
          double amt2 =       GET_F3();
          double value =      GET_F4();
          int    measure =    GET_I5();

          value = Fx.convertDuration(value, (Fx.DurMeasures)measure);

          Fx fxU = Fx.fxEnv[ch];
          fxU.arpTime = (Int32)value;
          fxU.arpTimeout = (Int32)value;


          fxU.arpSteps[0] = fxU.advStep;
          if (amt1 == 0) {
             fxU.numArpSteps = 2;
             if (amt2 == 0) fxU.arpTime = 0;
             else fxU.arpSteps[1] = amt2 / fxU.sampleFreq;
          }
          else {
             fxU.arpSteps[1] = amt1 / fxU.sampleFreq;
             fxU.numArpSteps = 2;
             if (amt2 != 0) {
                fxU.numArpSteps = 3;
                fxU.arpSteps[2] = amt2 / fxU.sampleFreq;
             }
          }
       }



       /// <summary>
       /// Each duration is inverted, converted as a rate, then inverted again to get a per-sample
       /// rate. getDurFromRate then derives the duration fields from those rates. The sustain level
       /// is stored as given.
       /// </summary>
       public static void Play_setEnvelope() {
          int    ch =          GET_I1();
          double attackDur =   GET_F2();
          double decayDur =    GET_F3();
          double sustainLevel =GET_F4();
          double releaseDur =  GET_F5();
          int    measure =     GET_I6();

          Fx fxU = Fx.fxEnv[ch];
          fxU.attackRate =      1.0 / Fx.convertDuration(1.0 / attackDur, (Fx.DurMeasures)measure);
          fxU.attackDur =       Fx.getDurFromRate(fxU.attackRate);
          fxU.decayRate =       1.0 / Fx.convertDuration(1.0 / decayDur, (Fx.DurMeasures)measure);
          fxU.decayDur =        Fx.getDurFromRate(fxU.decayRate);
          fxU.sustainLevel =    sustainLevel;
          fxU.releaseRate =     1.0 / Fx.convertDuration(1.0 / releaseDur, (Fx.DurMeasures)measure);
          fxU.releaseDur =      Fx.getDurFromRate(fxU.releaseRate);
       }



       public static void Play_setFilter() {
          int    ch =     GET_I1();
          double sType =  GET_F2();
          double amt =    GET_F3();

          Fx fxU = Fx.fxEnv[ch];
       }


       /// <summary>
       /// Takes ch and ch2 first, with the same -1 rules as setVolume. A duration of 0 pins the
       /// target to the current position and ignores finalValue. Otherwise each channel's per-unit
       /// change is (target − position) / duration, so going from position 40 to 20 over 1000 units
       /// gives -0.02 per unit.
       /// </summary>
       public static void Play_volumeFade() {
          int      ch =          GET_I1();
          int      ch2 =         GET_I2();
          double   finalValue =  GET_F3();
          double   dur =         GET_F4();
          int      vMeasure =    GET_I5();
          int      dMeasure =    GET_I6();

          if (ch == -1) {
             ch = 0;
             ch2 = Fx.MAX_CHANNEL - 1;
          }
          else if (ch2 == -1) ch2 = ch;

          if (dur == 0) {
             while (ch <= ch2) {
                Fx.fxEnv[ch].masterVolPosTarget = Fx.fxEnv[ch].masterVolPos;
                ch++;
             }
          }
          else {
             dur = Fx.convertDuration(dur, (Fx.DurMeasures)dMeasure);

             Fx.establishVolume(finalValue, (Fx.VolMeasures)vMeasure);
             while (ch <= ch2) {
                Fx fxU = Fx.fxEnv[ch];
                fxU.masterVolPosTarget = Fx.stagedVolumePos;
                fxU.masterVolPosDiffPer = (fxU.masterVolPosTarget - fxU.masterVolPos) / dur;
                ch++;
             }
          }
       }


       /// <summary>
       /// A duration of 0 cancels any slide. Otherwise freqStep is a constant factor: 220 Hz to 440
       /// Hz over 100 steps gives 2^(1/100) ≈ 1.00696 per step. A ratchet of 1 or more divides the
       /// duration, so the factor covers one ratchet period.
       /// </summary>
       public static void Play_freqSlideMult() {
          int      ch =     GET_I1();
          double   target = GET_F2();
          double   dur =    GET_F3();
          double   ratchet =GET_F4();
          int      measure =GET_I5();

          Fx fxU = Fx.fxEnv[ch];

          if (dur == 0) {
             fxU.freqStepType = Fx.FreqSteps.FS_NONE;
             return;
          }
          dur = Fx.convertDuration(dur, (Fx.DurMeasures)measure);
          ratchet = Fx.convertDuration(ratchet, (Fx.DurMeasures)measure);

          fxU.freqStepType = Fx.FreqSteps.FS_MULTIPLY;
          fxU.freqRatchet = ratchet;
          fxU.freqRatchetTimeout = ratchet;
          fxU.freqStepTimeLeft = dur;
          fxU.targetFreq = target;

          if (ratchet >= 1) dur /= ratchet;
          fxU.freqStep = Math.Pow((target / fxU.coreFreq), (1.0 / dur));
       }


       /// <summary>
       /// Linear slide. For example, 220 Hz to 440 Hz over 1000 units with no ratchet adds 0.22 per
       /// unit; with a ratchet of 10 it adds 2.2 per period over 100 periods.
       /// </summary>
       public static void Play_freqSlideAdd() {
          int      ch =     GET_I1();
          double   target = GET_F2();
          double   dur =    GET_F3();
          double   ratchet =GET_F4();
          int      measure =GET_I5();

          Fx fxU = Fx.fxEnv[ch];

          if (dur == 0) {
             fxU.freqStepType = Fx.FreqSteps.FS_NONE;
             return;
          }
          dur = Fx.convertDuration(dur, (Fx.DurMeasures)measure);
          ratchet = Fx.convertDuration(ratchet, (Fx.DurMeasures)measure);

          fxU.freqStepType =      Fx.FreqSteps.FS_FREQ_ADD;
          fxU.freqRatchet =       ratchet;
          fxU.freqRatchetTimeout = ratchet;
          fxU.freqStepTimeLeft =  dur;
          fxU.targetFreq =        target;

          if (ratchet >= 1) dur /= ratchet;
          fxU.freqStep = (target - fxU.coreFreq) / dur;
       }


       /// <summary>
       /// Moves in equal steps of the constant divided by frequency rather than of frequency
       /// itself. The zero-duration and ratchet rules are the same as in freqSlideAdd.
       /// </summary>
       public static void Play_wlSlideAdd() {
          int      ch =     GET_I1();
          double   target = GET_F2();
          double   dur =    GET_F3();
          double   ratchet =GET_F4();
          int      measure =GET_I5();

          Fx fxU = Fx.fxEnv[ch];

          if (dur == 0) {
             fxU.freqStepType = Fx.FreqSteps.FS_NONE;
             return;
          }
          dur = Fx.convertDuration(dur, (Fx.DurMeasures)measure);
          ratchet = Fx.convertDuration(ratchet, (Fx.DurMeasures)measure);

          fxU.freqStepType =      Fx.FreqSteps.FS_WL_ADD;
          fxU.freqRatchet =       ratchet;
          fxU.freqRatchetTimeout = ratchet;
          fxU.freqStepTimeLeft =  dur;
          fxU.targetFreq =        target;

          if (ratchet >= 1) dur /= ratchet;
          fxU.freqStep = (1193180.0 * ((1.0 / target) - (1.0 / fxU.coreFreq))) / dur;
       }


       /// <summary>
       /// Registers every handler under the "Play" library name, then sets up the mixer and the
       /// device. The secondary buffer is only created here; processSound starts it.
       /// </summary>
       public static void initPlayFuncs(Form inpForm) {

          Statement.registerBIHandler("Play", "initPlay", Play_initPlay);
          Statement.registerBIHandler("Play", "getPlayInfo", Play_getPlayInfo);
          Statement.registerBIHandler("Play", "setPlayInfo", Play_setPlayInfo);

          Statement.registerBIHandler("Play", "setOctaveRange", Play_setOctaveRange);

          Statement.registerBIHandler("Play", "stopAll", Play_stopAll);
          Statement.registerBIHandler("Play", "stopChannel", Play_stopChannel);

          Statement.registerBIHandler("Play", "isChannelPlaying", Play_isChannelPlaying);
          Statement.registerBIHandler("Play", "isAnyChannelPlaying", Play_isAnyChannelPlaying);

          Statement.registerBIHandler("Play", "playSingle", Play_playSingle);
          Statement.registerBIHandler("Play", "playRep", Play_playRep);

          Statement.registerBIHandler("Play", "setVolume", Play_setVolume);
          Statement.registerBIHandler("Play", "getVolume", Play_getVolume);
          Statement.registerBIHandler("Play", "adjustVolume", Play_adjustVolume);
          Statement.registerBIHandler("Play", "setTempo", Play_setTempo);
          Statement.registerBIHandler("Play", "getTempo", Play_getTempo);
          Statement.registerBIHandler("Play", "adjustTempo", Play_adjustTempo);

          Statement.registerBIHandler("Play", "setPan", Play_setPan);

          Statement.registerBIHandler("Play", "fullReset", Play_fullReset);

          Statement.registerBIHandler("Play", "keyChange", Play_keyChange);

          Statement.registerBIHandler("Play", "setAStandard", Play_setAStandard);
          Statement.registerBIHandler("Play", "setPitchBend", Play_setPitchBend);
          Statement.registerBIHandler("Play", "setFreq", Play_setFreq);
          Statement.registerBIHandler("Play", "getFreq", Play_getFreq);

          Statement.registerBIHandler("Play", "setInstrument", Play_setInstrument);
          Statement.registerBIHandler("Play", "setPercussionInstrument", Play_setPercussionInstrument);
          Statement.registerBIHandler("Play", "modInstrument", Play_modInstrument);

          Statement.registerBIHandler("Play", "setSustainDuration", Play_setSustainDuration);
          Statement.registerBIHandler("Play", "setNoteRetrigger", Play_setNoteRetrigger);
                                                                  
          Statement.registerBIHandler("Play", "setVibrato", Play_setVibrato);
          Statement.registerBIHandler("Play", "setTremolo", Play_setTremolo);
          Statement.registerBIHandler("Play", "setArpeggio", Play_setArpeggio);
          Statement.registerBIHandler("Play", "setEnvelope", Play_setEnvelope);
          Statement.registerBIHandler("Play", "setFilter", Play_setFilter);

          Statement.registerBIHandler("Play", "volumeFade", Play_volumeFade);
          Statement.registerBIHandler("Play", "freqSlideMult", Play_freqSlideMult);
          Statement.registerBIHandler("Play", "freqSlideAdd", Play_freqSlideAdd);
          Statement.registerBIHandler("Play", "wlSlideAdd", Play_wlSlideAdd);

          // Set up volume scale
          Fx.setVolumeTable();

          // Init mix buffer
          Fx.initMixBuf(MIX_BUFFER_SIZE);

          // Set up sound mix
          targetSampleArray = new short[MIX_BUFFER_SIZE * 2];
          // Sets the mixer to the same 44100 Hz rate used for the wave format below.
          Fx.adjustSR(44100);

          //  Set up sound device
          dsDevice = new DirectSound();
          // Normal cooperative level bound to the form's window handle. GlobalFocus below keeps
          // the buffer audible when another application has focus.
          dsDevice.SetCooperativeLevel(inpForm.Handle, SharpDX.DirectSound.CooperativeLevel.Normal);

          SharpDX.DirectSound.SoundBufferDescription bDesc = new SharpDX.DirectSound.SoundBufferDescription();
          SharpDX.Multimedia.WaveFormat wFormat = new SharpDX.Multimedia.WaveFormat(44100, 16, 2);

          bDesc.Format = wFormat;
          // floor(44100 / 4096) = 10 increments, giving a 40960-frame buffer. The buffer therefore
          // holds a whole number of mix increments and never splits one across its end.
          dsSampleSize = (Int32)Math.Floor(wFormat.SampleRate / (double)MIX_BUFFER_SIZE) * MIX_BUFFER_SIZE;
          dsBufferSize = dsSampleSize * wFormat.BlockAlign;
          dsMixIncSize = (MIX_BUFFER_SIZE * wFormat.BlockAlign);

          bDesc.BufferBytes = dsBufferSize;
          bDesc.Flags = SharpDX.DirectSound.BufferFlags.LocateInSoftware | SharpDX.DirectSound.BufferFlags.GlobalFocus;

          dsSecondaryBuf = new SecondarySoundBuffer(dsDevice, bDesc);

          return;
       }


       /// <summary>
       /// soundOn is cleared first so later processSound calls return before touching the disposed
       /// buffer. Exceptions from Dispose are ignored.
       /// </summary>
       public static void shutDown() {
          soundOn = false;

          dsSecondaryBuf.Stop();

          try {
             dsSecondaryBuf.Dispose();
          }
          catch (Exception) { }

          try {
             dsDevice.Dispose();
          }
          catch (Exception) { }
       }


       /// <summary>
       /// Mixes at most one increment per call. On a cold start it begins only when a channel is
       /// playing. While looping it returns when more than one increment is still waiting ahead of
       /// the play cursor.
       /// </summary>
       public static void processSound() {

          if (soundOn == false) return;

          //  Do we have to mix?
          Boolean hasSound = testIsAnyChannelPlaying();

          int writeLoc = 0;
          int trailLoc = 0;
          int writeLen = 0;


          // If play hasn't been engaged, restart the buffer and set up mix flag
          if (playActive == false) {
             // With the buffer stopped and no channel playing, nothing is written.
             if (hasSound == false) return;

             // On a cold start the buffer is stopped, so writing begins at offset 0 and the play
             // position is moved there, so that the new sound plays first.
             dsSecondaryBuf.CurrentPosition = 0;
             savedWriteLoc = 0;
          }
          else {
             //  No need to mix? Then don't
             dsSecondaryBuf.GetCurrentPosition(out trailLoc, out writeLoc);
             // Bytes already written ahead of the play cursor. Only the play cursor (trailLoc) is
             // used; writeLoc is not.
             writeLen = savedWriteLoc - trailLoc;

             // A negative distance with the write offset in the first quarter (below 40960 bytes)
             // means the write offset has wrapped. For example, play at 155000 and write at 0 give
             // -155000 + 163840 = 8840 bytes pending. A negative distance beyond that quarter
             // stays negative and passes the test below.
             if ((writeLen < 0) && (savedWriteLoc < (dsBufferSize >> 2))) writeLen += dsBufferSize;

             //  If more than one mix increment is still pending, do not mix
             if (writeLen > dsMixIncSize) return;
          }

          //  This check ensures that we don't check if we should update repeat markers on every single pass.
          reloadQueueCount++;

          // Wrapping to 0 here marks this pass as the one that economizes channel queues in the
          // loop below.
          if (reloadQueueCount >= RELOAD_CHECK_FREQUENCY) {
             reloadQueueCount = 0;
          }

          //  Pull in repeat queue, if specified
          if (Fx.repeatReqName != "") {
             // The pending repeat name is looked up once and then reset, so later passes skip this
             // step.
             Fx.repeatQueue = DOMRes.resources[Fx.repeatReqName] as String;
             Fx.repeatReqName = "";
          }

          // MIX ONE ROUND of sound into Mix Buffer
          Fx.zeroizeMixBuf();

          // Every channel adds its queued output to the zeroed mix buffer. On wrap passes each
          // channel also economizes its queue.
          for (int i = 0; i < Fx.MAX_CHANNEL; i++) {
             Fx.fxEnv[i].writeFromQueue();

             //  If reloadQueueCount = 0, then it's time to reload another chunk of the queue
             if (reloadQueueCount == 0) Fx.fxEnv[i].economizeQueue();
          }

          //  If distortion effect is unloading
          if (Fx.mixDistortionMod < 1.0) {
             // Raises the distortion factor back toward 1.0 by 0.01 per pass, clamped at 1.0, so
             // going from 0.5 takes 50 passes.
             Fx.mixDistortionMod += (1.0 / 100);

             if (Fx.mixDistortionMod > 1.0) Fx.mixDistortionMod = 1.0;
          }

          // Xfer mix buffer to hardware
          Fx.xFerMixBuffer(targetSampleArray, 0);

          // Writes 8192 shorts (16384 bytes) at savedWriteLoc. Because that offset is a multiple
          // of the increment, the write never crosses the buffer end.
          dsSecondaryBuf.Write<short>(targetSampleArray, 0, targetSampleArray.Length, savedWriteLoc, LockFlags.None);

          savedWriteLoc += dsMixIncSize;
          if (savedWriteLoc >= dsBufferSize) savedWriteLoc = 0;

          //  Start playback
          if (playActive == false) {
             // Looping starts only on a cold start. The position was reset to 0 earlier, so
             // playback begins with the increment just written.
             dsSecondaryBuf.Play(0, PlayFlags.Looping);
          }
          playActive = true;
          playUpdated = false;

          //  Shut down idle sound buffer if nothing is playing
          if (hasSound) {
             idleSoundCount = 0;
          }
          else {
             // After 128 consecutive idle passes the buffer stops. The next sound then cold-starts
             // at offset 0.
             if (++idleSoundCount >= IDLE_SOUND_THRESHOLD) {
                dsSecondaryBuf.Stop();
                playActive = false;
             }
          }
       }

    }
}
