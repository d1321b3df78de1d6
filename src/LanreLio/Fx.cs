namespace LanreLio {
using System;
using System.Collections.Generic;

public class Fx {
	/// <summary>
	/// Each echo state sits exactly 4 above its plain state (FX_ENVELOPE 2 and FX_ECHO_ENVELOPE 6,
	/// FX_PERCUSSION 3 and FX_ECHO_PERCUSSION 7). echoExisting adds 4 and writeFromQueue subtracts
	/// 4, so this spacing has to be kept.
	/// </summary>
	public enum States {
		FX_DORMANT = 0,
		FX_NEXTNOTE,
		FX_ENVELOPE,
		FX_PERCUSSION,

		// 4
		FX_REST = 5,
		FX_ECHO_ENVELOPE,
		FX_ECHO_PERCUSSION
	};
	/// <summary>
	/// Item 0 of every queued entry is one of these values cast to int, and prepNextNote switches
	/// on it. The values from 64 up come only from Y codes, through yCodeLookups.
	/// </summary>
	public enum Codes {
		OP_NOP = 0,
		OP_SET_ACTIVE_CHANNEL,
		OP_SET_TEMPO,
		OP_SET_PRIORITY,
		OP_SET_REPEAT_NAME,
		OP_SET_DURATION,
		OP_MOD_DURATION,
		OP_SET_OCTAVE,
		OP_MOD_OCTAVE,
		OP_RESET_OCTAVE_AND_DUR,		// 9
		OP_POST_REST,
		OP_POST_LETTERED_NOTE,
		OP_POST_PERCUSSION,
		OP_SET_VOLUME,
		OP_SET_ECHO,
		OP_TIE_DURATION,				// 15

		OP_ACTIVATE_PLAYSYNC = 64,		// 64
		OP_BEAT_MARKER,
		OP_STOP_CHANNEL,
		OP_STOP_CHANNELS,
		OP_RELATIVE_TEMPO_ADJUST,
		OP_RELATIVE_VOLUME_ADJUST,
		OP_KEY_CHANGE_ADJUST,
		OP_FREQ_CONST,
		OP_FREQ_CHANGE_MULT,
		OP_FREQ_CHANGE_ADD,
		OP_WL_CHANGE_ADD,
		OP_SET_A_STANDARD,
		OP_SET_PAN,
		OP_PITCH_BEND,
		OP_VOLUME_FADE,

		OP_SET_MARKER = 79,				// 79
		OP_GOTO_MARKER,					// 80
		OP_REPEAT_MARKER,				// 81

		OP_NOTE_RETRIGGER = 82,			// 82
		OP_NOTE_CUT,					// 83
		OP_SET_VIBRATO,					// 84
		OP_SET_TREMOLO,					// 85
		OP_SET_ARPEGGIO,				// 86
		OP_SET_TIME_SIG,				// 87
		OP_SET_KEY_SIG,					// 88
		OP_SET_OCTAVE_RANGE_ABS,		// 89
		OP_SET_OCTAVE_RANGE_REL,		// 90

		OP_SET_ENVELOPE = 91,			// 91
		OP_SET_INSTRUMENT,				// 92
		OP_SET_FILTER,					// 93
		OP_FULL_RESET,					// 94
		OP_NAMED_SAMPLE					// 95
	};
	/// <summary>
	/// convertDuration scales each unit to samples at the current rate; DM_SAMPLES is returned
	/// unchanged.
	/// </summary>
	public enum DurMeasures {
		DM_SECOND = 0,
		DM_MILLISECOND,
		DM_60TH,
		DM_50TH,
		DM_SAMPLES
	};

	/// <summary>
	/// Selects how writeEnvelopeRegion moves coreFreq at each ratchet step: multiply it, add Hz to
	/// it, or add to 1.19318e+06/coreFreq and convert back.
	/// </summary>
	public enum FreqSteps {
		FS_NONE = 0,
		FS_MULTIPLY,
		FS_FREQ_ADD,
		FS_WL_ADD
	};

	/// <summary>
	/// VM_ZPLAY is an index 0..50 into volume_table, VM_LINEAR a 0..1 gain, VM_DECIBEL a level at
	/// or below 0 dB, and VM_MIDI a value 0..127.
	/// </summary>
	public enum VolMeasures {
		VM_LINEAR = 0,
		VM_DECIBEL,
		VM_ZPLAY,
		VM_MIDI
	};
	/// <summary>
	/// OP_SET_VIBRATO and OP_SET_TREMOLO clip their waveform argument to -1..4 before casting it to
	/// this type.
	/// </summary>
	public enum WarbleTypes {
		WT_NONE = -1,
		WT_SINE = 0,
		WT_SQUARE,
		WT_SAWTOOTH,
		WT_RANDOM,
		WT_TRIANGLE
	};

	// these can be adjusted by adjustSR()
	public static double SR = 44100;						// SoundRate
	/// <summary>
	/// Equals 44100/SR, so the recurring secs*44100/SR_PREF_RATIO works out to secs*SR. For
	/// example, at SR 22050 the ratio is 2 and one second gives 22050 samples.
	/// </summary>
	public static double SR_PREF_RATIO = 1;					// Basically, sample period relative to 44.1 kHz

	public static double ASSUMED_TEMPO = 137.142857143;     // match DWEEB tempo for consistency

	// 'standard' durations in samples, set by adjustSR()
	public static double Q1_DURATION;
	public static double H1_DURATION;
	public static double W1_DURATION;
	public static double I1_DURATION;
	public static double S1_DURATION;
	public static double T1_DURATION;
	public static double T64_DURATION;

	// mixing buffer (interleaved stereo)
	public static double[] mixBuf;
	public static int mixLimit;
	public static int mixLimitStereo;

	/// <summary>
	/// The declaration leaves this null, so it has to be assigned before any WT_RANDOM vibrato or
	/// tremolo is rendered.
	/// </summary>
	public static Random randWarble;

	/// <summary>
	/// Builds 5 table steps per doubling: index 40 gives 0.25 (the default base volume), 45 gives
	/// 0.5 and 50 gives 1.0. Index 0 is set to silence instead of 2^-10. Until this runs, every
	/// volume lookup returns 0.
	/// </summary>
	public static void setVolumeTable()
	{
		volume_table[0] = 0;
		for (int i=1; i<=50; i++) {
			volume_table[i] = Math.Pow(2, -(50.0 - i)/5);	// 2^(-(50-i)/5) = 1/32 (i = 25), 1/2 (i = 45), 1.0 (i = 50)
		}
	}

	/// <summary>
	/// Resets only static values; durations already stored in a channel's curDuration keep the old
	/// rate until the next duration code.
	/// </summary>
	public static void adjustSR(double sr) {
		SR = sr;
		SR_PREF_RATIO = 44100.0/sr;
		ASSUMED_TEMPO = 137.142857143;

		// these are 'standard' durations based on Tempo 137.14
		Q1_DURATION = (1.0/ASSUMED_TEMPO)*60*SR;
		H1_DURATION = Q1_DURATION*2;
		W1_DURATION = Q1_DURATION*4;
		I1_DURATION = Q1_DURATION/2;
		S1_DURATION = Q1_DURATION/4;
		T1_DURATION = Q1_DURATION/8;
		T64_DURATION = Q1_DURATION/16;
	}
	/// <summary>
	/// Envelope rates are per-sample steps of a 0..1 multiplier, so 1/rate is the sample count of a
	/// full ramp (for example, a rate of 0.025 gives 40 samples). A zero or negative rate, such as
	/// decay turned off, gives 1.
	/// </summary>
	public static double getDurFromRate(double rate) {
		if (rate <= 0) {
			return 1.0;
		}
		return 1.0/rate;
	}
	public static int clipVal(int v, int minV, int maxV) {
		if (v < minV) return minV;
		if (v > maxV) return maxV;
		return v;
	}
	public static double clipVal(double v, double minV, double maxV) {
		if (v < minV) return minV;
		if (v > maxV) return maxV;
		return v;
	}
	public static int intMaybe(string s, int defInt) {
		int value;
		if (int.TryParse(s, out value)) {
			return value;
		}
		return defInt;
	}
	/// <summary>
	/// Parsing follows the current culture's number format.
	/// </summary>
	public static double floatMaybe(string s, double defFloat) {
		double value;
		if (double.TryParse(s, out value)) {
			return value;
		}
		return defFloat;
	}
	/// <summary>
	/// Reads exactly two characters at csr, so "P07" gives 7. If fewer than two remain, it returns
	/// the default without moving csr. If the two characters don't parse, it returns the default
	/// but still skips them.
	/// </summary>
	public static int getInt2(int defInt) {
		if ((csr + 2) > qStr.Length) return defInt;

		int retval = intMaybe(qStr.Substring(csr, 2), defInt);
		csr += 2;
		return retval;
	}
	/// <summary>
	/// Needs three digits at csr, and if they don't parse it returns the default with csr unmoved.
	/// Without a following '.', the three-digit integer is returned. With a '.', the digits after
	/// it are included: "120.5:" reads "120.5" and advances csr by 5.
	/// </summary>
	public static double getFloat3Plus(double defFloat) {
		int loi;
		double retval;
		string fs;
		if ((csr + 3) > qStr.Length) return defFloat;

		loi = intMaybe(qStr.Substring(csr, 3), -65535);
		if (loi == -65535) return defFloat;

		if (!qStr.Substring(csr+3).StartsWith(".")) {
			csr += 3;
			return loi;
		}

		fs = qStr.Substring(csr + 4);
		int fraci;
		for (fraci=0; fraci<fs.Length; fraci++) {
			char ch = fs[fraci];
			if (ch < '0' || ch > '9') break;
		}

		retval = floatMaybe(qStr.Substring(csr, 4 + fraci), defFloat);
		csr += 4 + fraci;
		return retval;
	}
	/// <summary>
	/// Returns the text from csr up to the next colon and leaves csr just past that colon, so
	/// "INTRO:" gives "INTRO". If no colon remains, it returns the default and steps over one
	/// character.
	/// </summary>
	public static string getStrColonDelim(string defStr)
	{
		int cStart = qStr.IndexOf(":", csr);
		if (cStart == -1) {
			csr++;		// skip over kludgey colon value
			return defStr;
		}

		string retStr = qStr.Substring(csr, cStart - csr);
		csr = cStart + 1;
		return retStr;
	}
	/// <summary>
	/// Consumes an optional colon and reports it as 1 or 0, so it can be posted as an op argument
	/// flag.
	/// </summary>
	public static int getColon() {
		if (csr >= qStr.Length) return 0;
		if (qStr[csr] != ':') return 0;
		csr++;
		return 1;
	}
	/// <summary>
	/// '#' raises and '!' lowers the lettered note's table index by one semitone.
	/// </summary>
	public static int getSharpOrFlat() {
		if (csr >= qStr.Length) return 0;

		char ch = qStr[csr];
		if (ch == '#') {
			csr++;
			return 1;
		}
		if (ch == '!') {
			csr++;
			return -1;
		}	
		return 0;
	}

	// INTERFACE TO OP-CODE QUEUE POSTING
	public static void postOp1(int opCode, object arg1) {
		// Appends to the list for activeChannel, which add2Queues rebuilds on each call;
		// activeChannel has to be below MAX_CHANNEL.
		chanCodeQueues[activeChannel].Add(new List<object> { opCode, arg1 });
	}
	public static void postOp2(int opCode, object arg1, object arg2) {
		chanCodeQueues[activeChannel].Add(new List<object> { opCode, arg1, arg2 });
	}


	/// <summary>
	/// Also stored in tempoBaseMultiplier, so channels constructed later start at the same tempo.
	/// </summary>
	public static void updateAllTempo(double tMultiplier) {
		tempoBaseMultiplier = tMultiplier;
		for (int i=0; i < MAX_CHANNEL; i++) {
			fxEnv[i].tempoMultiplier = tMultiplier;
		}
	}

	/// <summary>
	/// Stages a volume in both forms, as a table index and a linear gain. A Z-play index is looked
	/// up directly. The other units are clipped, converted to linear, then mapped back to an index.
	/// For VM_LINEAR and VM_DECIBEL, v must be a boxed double, because (double)v is an unboxing
	/// cast. Example: MIDI 64 gives 0.504, which maps to index 45.
	/// </summary>
	public static void establishVolume(object v, VolMeasures vm) {
		if (vm == VolMeasures.VM_ZPLAY) {
			stagedVolumePos = clipVal(Convert.ToInt32(v), 0, 50);
			stagedVolumeLinear = volume_table[stagedVolumePos];
			return;
		}

		if (vm == VolMeasures.VM_LINEAR) {
			stagedVolumeLinear = clipVal((double)v, 0, 1);
		}
		else if (vm == VolMeasures.VM_MIDI) {
			stagedVolumeLinear = clipVal(Convert.ToInt32(v)/127.0, 0, 1);
		}
		else {
			stagedVolumeLinear = Math.Pow(10, clipVal((double)v, -1e+50, 0)/20);
		}

		// A zero gain would send the logarithm below to negative infinity, so index 0 is assigned
		// directly.
		if (stagedVolumeLinear == 0) {
			stagedVolumePos = 0;
			return;
		}
		// Inverse of volume_table: log2(linear)*5 + 50. For example, 0.5 gives 45 and 1/32 gives
		// 25. The result is truncated and clipped, so it is only an approximate index for values
		// between table steps; the small addition keeps a table level's rounding error from
		// truncating it one step low.
		stagedVolumePos = (int)clipVal((Math.Log(stagedVolumeLinear, 2)*5.0 + 50 + 1e-9), 0, 50);
	}
	/// <summary>
	/// Reads back the staged volume in the requested unit. A staged gain of 0 gives Math.Log10(0),
	/// which is negative infinity decibels.
	/// </summary>
	public static double convertVolume(VolMeasures vm) {
		if (vm == VolMeasures.VM_ZPLAY) return stagedVolumePos;
		if (vm == VolMeasures.VM_LINEAR) {
			return stagedVolumeLinear;
		}
		if (vm == VolMeasures.VM_MIDI) {
			return stagedVolumeLinear * 127;
		}
		return Math.Log10(stagedVolumeLinear) * 20;
	}
	/// <summary>
	/// For example, 2 sixtieths give 1470 samples at 44100 and 735 at 22050.
	/// </summary>
	public static double convertDuration(double dur, DurMeasures dm) {
		if (dm == DurMeasures.DM_SECOND) { return dur * 44100 / SR_PREF_RATIO; }
		if (dm == DurMeasures.DM_MILLISECOND) { return dur * 44.1 / SR_PREF_RATIO; }
		if (dm == DurMeasures.DM_60TH) { return dur * (44100.0/60) / SR_PREF_RATIO; }
		if (dm == DurMeasures.DM_50TH) { return dur * (44100.0/50) / SR_PREF_RATIO; }
		return dur;
	}

	// to be on the safe side, it is assumed that the playStr is syntax-checked
	// and only contains valid UPPERCASE alphabetic characters.
	public static void add2Queues(string playStr, int syncLocRepeat, int origChannel) {
		object ov, ov2;
		string evalStr;
		Fx fx0;
		csr = 0;
		qStr = playStr;
		chanCodeQueues.Clear();
		for (int i=0; i < MAX_CHANNEL; i++) {
			chanCodeQueues.Add(new List<List<object>>());
		}

		activeChannel = 1;
		while (csr < qStr.Length) {
			// Characters without a case are skipped. '3' is the triplet modifier, so there is no
			// percussion index 3.
			switch(qStr[csr++]) {
				case 'P':
					ov = getInt2(50);
					ov2 = getColon();
					fx0 = fxEnv[activeChannel];
					// A higher priority, or an equal one followed by a colon, wipes the channel's
					// queue and restarts it. Example: P60 on a channel at priority 50 takes it
					// over.
					if (((int)ov > fx0.priority) || (((int)ov == fx0.priority) && ((int)ov2 == 1))) {
						fx0.priority = (int)ov;
						fx0.queue.Clear();
						fx0.queuePos = 0;
						fx0.tick64Count = 0;
						fx0.eState = Fx.States.FX_NEXTNOTE;
						fx0.markerPresent = false;
					}
					else if ((int)ov < fx0.priority) {
						// A lower priority abandons the rest of the string by moving csr to its
						// end. The break only leaves the switch, so queues already parsed are
						// still handed out below.
						csr = qStr.Length;
						break;
					}
					postOp2((int)Codes.OP_SET_PRIORITY, ov, ov2);
					break;
				case 'Z':
					ov = getInt2(1);
					activeChannel = (int)ov;
					// During a repeat, selecting the origin channel clears its live queue and
					// makes it dormant, so the distribution loop gives it the repeat's ops
					// outright.
					if ((syncLocRepeat != -1) && (origChannel == activeChannel)) {
						fxEnv[activeChannel].eraseQueueForRepeat();
					}
					break;
				case 'U':					// TEMPO
					ov = getFloat3Plus(137.0);
					ov2 = getColon();
					postOp2((int)Codes.OP_SET_TEMPO, ov, ov2);
					break;
				case 'R':					// REPEAT (or DC) - REPEAT:NAME: identifier
					// The name runs to the next colon; "N/A" is used when no colon is left.
					ov = getStrColonDelim("N/A");
					postOp1((int)Codes.OP_SET_REPEAT_NAME, ov);

					repeatReqName = ov as string;
					break;
				// durations
				case 'W':					// WHOLE
					// Duration arguments count 64th notes (W 64, H 32, Q 16, I 8, S 4, T 2, J 1),
					// and prepNextNote multiplies them by T64_DURATION.
					postOp1((int)Codes.OP_SET_DURATION, 64);
					break;
				case 'H':					// HALF
					postOp1((int)Codes.OP_SET_DURATION, 32);
					break;
				case 'Q':					// QUARTER
					postOp1((int)Codes.OP_SET_DURATION, 16);
					break;
				case 'I':					// EIGHTH
					postOp1((int)Codes.OP_SET_DURATION, 8);
					break;
				case 'S':					// SIXTEENTH
					postOp1((int)Codes.OP_SET_DURATION, 4);
					break;
				case 'T':					// THIRTYSECOND
					postOp1((int)Codes.OP_SET_DURATION, 2);
					break;
				case 'J':					// SIXTYFOURTH
					postOp1((int)Codes.OP_SET_DURATION, 1);
					break;

				// duration modifiers
				case '.':					// DOTTED
					// These factors multiply the current curDuration when they are executed, so
					// they must follow the duration code they modify.
					postOp1((int)Codes.OP_MOD_DURATION, 1.5);
					break;
				case '3':					// TRIPLET
					postOp1((int)Codes.OP_MOD_DURATION, 0.3333333333);
					break;
				case '_':					// TIED!!
					// Banks the current duration in tieDuration, which is added to the next note,
					// rest or percussion hit.
					postOp1((int)Codes.OP_TIE_DURATION, 0);
					break;

				// octave modifiers
				case '+':					// OCTAVE UP
					postOp1((int)Codes.OP_MOD_OCTAVE, 1);
					break;
				case '-':					// OCTAVE DOWN
					postOp1((int)Codes.OP_MOD_OCTAVE, -1);
					break;
				case 'O':					// SPECIFIC OCTAVE
					ov = getInt2(4);
					postOp1((int)Codes.OP_SET_OCTAVE, ov);
					break;
				case '@':					// RESET to OCTAVE 4 and duration
					postOp1((int)Codes.OP_RESET_OCTAVE_AND_DUR, 0);
					break;

				// the end of the line
				case 'X':					// REST
					postOp1((int)Codes.OP_POST_REST, 0);
					break;

				// the notes
				case 'C':					// aka, do
					// Indexes into frequency_table run from C 1 to B 12. Sharp or flat shift the
					// index by one, so C! gives 0 (the B below) and B# gives 13 (the C above).
					ov = 1 + getSharpOrFlat();
					postOp1((int)Codes.OP_POST_LETTERED_NOTE, ov);
					break;
				case 'D':					// aka, re
					ov = 3 + getSharpOrFlat();
					postOp1((int)Codes.OP_POST_LETTERED_NOTE, ov);
					break;
				case 'E':					// aka, mi
					ov = 5 + getSharpOrFlat();
					postOp1((int)Codes.OP_POST_LETTERED_NOTE, ov);
					break;
				case 'F':					// aka, fa
					ov = 6 + getSharpOrFlat();
					postOp1((int)Codes.OP_POST_LETTERED_NOTE, ov);
					break;
				case 'G':					// aka, so
					ov = 8 + getSharpOrFlat();
					postOp1((int)Codes.OP_POST_LETTERED_NOTE, ov);
					break;
				case 'A':					// aka, la
					ov = 10 + getSharpOrFlat();
					postOp1((int)Codes.OP_POST_LETTERED_NOTE, ov);
					break;
				case 'B':					// aka, ti
					ov = 12 + getSharpOrFlat();
					postOp1((int)Codes.OP_POST_LETTERED_NOTE, ov);
					break;
				
				// percussion
				case '0':
					// The digit is an index into percussionSet; percussionNote ignores indexes
					// outside that set and null entries.
					postOp1((int)Codes.OP_POST_PERCUSSION, 0);
					break;
				case '1':
					postOp1((int)Codes.OP_POST_PERCUSSION, 1);
					break;
				case '2':
					postOp1((int)Codes.OP_POST_PERCUSSION, 2);
					break;
				case '4':
					postOp1((int)Codes.OP_POST_PERCUSSION, 4);
					break;
				case '5':
					postOp1((int)Codes.OP_POST_PERCUSSION, 5);
					break;
				case '6':
					postOp1((int)Codes.OP_POST_PERCUSSION, 6);
					break;
				case '7':
					postOp1((int)Codes.OP_POST_PERCUSSION, 7);
					break;
				case '8':
					postOp1((int)Codes.OP_POST_PERCUSSION, 8);
					break;
				case '9':
					postOp1((int)Codes.OP_POST_PERCUSSION, 9);
					break;

				// volume
				case 'V':					// VOLUME
					// A two-digit volume_table index, 50 when no digits follow.
					ov = getInt2(50);
					postOp1((int)Codes.OP_SET_VOLUME, ov);
					break;

				// Echo synth
				case 'K':
					// The form is K, a two-digit echo level index, a colon, the delay in seconds,
					// then a colon. For example, "K30:0.25:" gives index 30 and 0.25 s.
					ov = getInt2(40);
					ov2 = getColon();				// skip colon
					ov2 = floatMaybe(getStrColonDelim("0.0"), 0);
					postOp2((int)Codes.OP_SET_ECHO, ov, ov2);
					break;

				// Y CODES!
				case 'Y':
					// The form is Y, a name and a colon, followed by that code's colon-terminated
					// arguments, such as "YPAN:-0.5:". An empty name posts nothing.
					evalStr = getStrColonDelim("");
					if (evalStr != "") {
						xlatYCode(evalStr);
					}
					break;
			}
		}

		// Channels with nothing parsed are left as they are. During a repeat, ops for channels
		// other than the origin are parked in queueRep, and checkIntraRepeat starts them once that
		// channel's render position reaches repeatIntraWriteLoc.
		for (int i=0; i < MAX_CHANNEL; i++) {
			fx0 = fxEnv[i];
			if (chanCodeQueues[i].Count == 0) {
				continue;
			}
			if ((origChannel != -1) && (origChannel != i)) {
				fx0.queueRep = chanCodeQueues[i];
				fx0.repChannel = origChannel;
				fx0.repeatIntraWriteLoc = syncLocRepeat;
			}
			else if ((fx0.eState == States.FX_DORMANT) || (fx0.echoTrigger >= 0)) {
				fx0.priority = 0;
				fx0.queue = chanCodeQueues[i];
				fx0.queuePos = 0;
				fx0.tick64Count = 0;
				fx0.markerPresent = false;
				fx0.eState = States.FX_NEXTNOTE;
			}
			else {
				fx0.queue.AddRange(chanCodeQueues[i]);
			}
		}

	}
	/// <summary>
	/// Looks up the opcode and argument count, reads that many colon-terminated strings, and posts
	/// nothing if any of them is empty. Arguments become doubles through floatMaybe, with
	/// unparseable text giving 0. That is why prepNextNote casts Y-code arguments as (double) or
	/// (int)(double).
	/// </summary>
	public static void xlatYCode(string yCode) {
		int op;
		string evalStr;
		bool nan1Flag, nan2Flag;

		if (!yCodeLookups.ContainsKey(yCode)) {
			return;
		}
		op = yCodeLookups[yCode][0];
		int op_parms = yCodeLookups[yCode][1];
		List<object> lParms = new List<object>();
		lParms.Add(op);
		while(op_parms-- > 0) {
			evalStr = getStrColonDelim("");
			if (evalStr == "") return;
			lParms.Add(evalStr);
		}

		nan1Flag = true;
		nan2Flag = true;
		// The first argument of the marker codes, SAMPLE and INSTRUMENT is a name, so it stays a
		// string for findMarker, namedSamples or defaultInstrumentNames.
		if ((yCode.IndexOf("MARKER") != -1) || (yCode.IndexOf("SAMPLE") != -1) || (yCode == "INSTRUMENT")) nan1Flag = false;

		for (int i=1; i<lParms.Count; i++) {
			if ((i == 1) && (!nan1Flag)) continue;
			if ((i == 2) && (!nan2Flag)) continue;
			lParms[i] = floatMaybe(lParms[i] as string, 0);
		}
		chanCodeQueues[activeChannel].Add(lParms);
	}

	/// <summary>
	/// Dormant channels render nothing, and priority -1 lets any later P code claim the channel.
	/// </summary>
	public static void stopAllChannels() {
		Fx fx0;
		for (int i=0; i < MAX_CHANNEL; i++) {
			fx0 = fxEnv[i];

			fx0.eState = States.FX_DORMANT;
			fx0.queue.Clear();
			fx0.queuePos = 0;
			fx0.priority = -1;
			fx0.waitBeatMarker = false;

			// stop arpeggio
			fx0.arpTime = 0;
		}				
	}
	/// <summary>
	/// Returns the first channel from startChannel on that is dormant or an echo copy. If there is
	/// none, it returns the last channel even if that channel is busy.
	/// </summary>
	public static int getFreeChannel(int startChannel) {
		Fx fx0;
		for (int i=startChannel; i < MAX_CHANNEL; i++) {
			fx0 = fxEnv[i];
			if ((fx0.eState == States.FX_DORMANT) || (fx0.echoTrigger >= 0)) {
				return i;
			}
		}
		return MAX_CHANNEL - 1;
	}
	/// <summary>
	/// Scans from the highest channel downward for a dormant one, falling back to the last channel.
	/// </summary>
	public static int getFreeChannelDown(int startChannel) {
		Fx fx0;
		for (int i=MAX_CHANNEL - 1; i >= 0; i--) {
			fx0 = fxEnv[i];
			if (fx0.eState == States.FX_DORMANT) {
				return i;
			}
		}
		return MAX_CHANNEL - 1;
	}
	/// <summary>
	/// The highest-numbered dormant channel becomes an echo copy of srcChannel. When every channel
	/// is busy, no echo is made.
	/// </summary>
	public static void startEchoTrace(int srcChannel) {
		Fx fx0;
		for (int i=MAX_CHANNEL - 1; i >= 0; i--) {
			fx0 = fxEnv[i];
			if (fx0.eState == States.FX_DORMANT) {
				fx0.echoExisting(fxEnv[srcChannel]);
				return;
			}
		}
	}

	/// <summary>
	/// Makes 8-bit offset-binary output: v*127 is truncated, then XOR 0x80 flips the sign bit, so 0
	/// gives 0x80, 1.0 gives 0xFF and -1.0 gives 0x01. It writes mixLimitStereo values from start
	/// on. When a scaled sample passes ±1, the shared mixDistortionMod drops by 10% until the
	/// sample fits. That reduction stays for all later buffers and for every output format.
	/// </summary>
	public static void xFerMixBuffer(byte[] target, int start) {
		for (int i=0, targPos=start; i<mixLimitStereo; ) {
			double v = mixBuf[i] * mixDistortionMod;
			while (Math.Abs(v) > 1.0) {
				mixDistortionMod *= 0.9;
				v *= 0.9;
			}
			target[targPos++] = (byte)((int)(v*127) ^ 0x80);
			i++;
		}
	}
	/// <summary>
	/// Produces signed 16-bit values, truncated toward zero, with the same shared gain reduction as
	/// the byte version.
	/// </summary>
	public static void xFerMixBuffer(short[] target, int start) {
		for (int i=0, targPos=start; i<mixLimitStereo; ) {
			double v = mixBuf[i] * mixDistortionMod;
			while (Math.Abs(v) > 1.0) {
				mixDistortionMod *= 0.9;
				v *= 0.9;
			}
			target[targPos++] = (short)(v*32767);
			i++;
		}
	}
	/// <summary>
	/// Produces floats already held within ±1 by the gain reduction.
	/// </summary>
	public static void xFerMixBuffer(float[] target, int start) {
		for (int i=0, targPos=start; i<mixLimitStereo; ) {
			double v = mixBuf[i] * mixDistortionMod;
			while (Math.Abs(v) > 1.0) {
				mixDistortionMod *= 0.9;
				v *= 0.9;
			}
			target[targPos++] = (float)v;
			i++;
		}
	}
	/// <summary>
	/// Channels add into mixBuf with +=, so it has to be cleared before the channels render each
	/// buffer.
	/// </summary>
	public static void zeroizeMixBuf() {
		Array.Clear(mixBuf, 0, mixLimitStereo);
	}
	/// <summary>
	/// The size is given in stereo frames and the buffer holds twice that many doubles.
	/// </summary>
	public static void initMixBuf(int size) {
		mixLimit = size;
		mixLimitStereo = mixLimit * 2;

		mixBuf = new double[mixLimitStereo];
		zeroizeMixBuf();
	}
	/// <summary>
	/// Resets the playback settings of every channel, but not eState, priority, or statics such as
	/// aStandard, the key signature or the octave ranges. When run through OP_FULL_RESET, it also
	/// clears the calling channel's own queue, so writeFromQueue makes that channel dormant right
	/// after.
	/// </summary>
	public static void fullReset() {
		Fx fx;
		for (int i=0; i < MAX_CHANNEL; i++) {
			fx = fxEnv[i];

			fx.queue.Clear();
			fx.queuePos = 0;
			fx.keyChange = 0;
			fx.tempoMultiplier = 1.0;
			fx.coreFreq = 1.0;
			fx.targetFreq = 1.0;
			fx.freqStepType = FreqSteps.FS_NONE;
			fx.pitchBendPos = 0;
			fx.pitchBendTarget = 0;
			fx.samplesLeft = 0;
			// The default length is a thirty-second note (tick64CountSize 2) with no tempo
			// scaling.
			fx.curDuration = T1_DURATION;
			fx.tieDuration = 0;
			fx.curOctave = 4;
			fx.tick64Count = 0;
			fx.tick64CountSize = 2;
			fx.waitBeatMarker = false;
			// 0.25 is volume_table[40], so the index and the multiplier stay consistent.
			fx.baseVolPos = 40.0;
			fx.baseVolMultiplier = 0.25;
			fx.masterVolPos = 50.0;
			fx.masterVolMultiplier = 1.0;
			fx.masterVolPosTarget = 1.0;
			fx.panValue = 0;
			fx.lPanFrac = 1.0;
			fx.rPanFrac = 1.0;
			fx.envelopeMultiplier = 0.0;
			// These defaults give a 40-sample attack and a 200-sample release, while decay 0 makes
			// decayDur 1.
			fx.attackRate = 25.0/1000;
			fx.attackDur = getDurFromRate(fx.attackRate);
			fx.decayRate = 0.00;				// off
			fx.decayDur = getDurFromRate(fx.decayRate);
			fx.releaseRate = 5.0/1000;
			fx.releaseDur = getDurFromRate(fx.releaseRate);
			fx.sustainLevel = 1.0;

			fx.attackTrigger = 0.0;
			fx.decayTrigger = 0.0;
			fx.releaseTrigger = 0.0;

			fx.echoMultiplier = 0.0;
			fx.echoDelay = 0.0;
			fx.echoTrigger = -1;

			fx.repeatName = "";
			fx.repChannel = -1;
			fx.repeatIntraWriteLoc = -1;
			fx.repMarkerCount = -1;
			fx.autoRepeat = false;

			fx.retriggerCount = 0;
			fx.noteCutTimeout = 0;

			fx.vibratoWF = WarbleTypes.WT_NONE;

			fx.tremoloWF = WarbleTypes.WT_NONE;

			fx.arpTime = 0;
			fx.arpSteps[0] = 1;
			fx.numArpSteps = 1;
			fx.arpFreqIdx = 0;

			fx.markerPresent = false;
		}		
	}

	/// <summary>
	/// Each constructor copies this list, and List.AddRange throws on null, so it must be set
	/// before any Fx is created.
	/// </summary>
	public static List<PlayInstrument> defaultInstrumentSet = null;
	public static List<string> defaultInstrumentNames = null;

	/// <summary>
	/// Builds a new list holding the same PlayInstrument objects, so setInstrument's Insert and
	/// RemoveAt on one channel's list leave the default set and other channels alone.
	/// </summary>
	public static List<PlayInstrument> copyInstruments(List<PlayInstrument> src) {
		List<PlayInstrument> ret = new List<PlayInstrument>();
		ret.AddRange(src);
		return ret;
	}

	/// <summary>
	/// Percussion digits index percussionSet; Y SAMPLE names look up namedSamples.
	/// </summary>
	public static List<PlayInstrument> percussionSet = new List<PlayInstrument>();
	public static Dictionary<string, PlayInstrument> namedSamples = new Dictionary<string, PlayInstrument>();

	/// <summary>
	/// Reads defaultInstrumentSet and T1_DURATION, so those have to be set up first. sampleFreq
	/// starts at the C entry until an instrument is chosen.
	/// </summary>
	public Fx(int myChannel) {
		instruments = copyInstruments(defaultInstrumentSet);
		samples = null;
		sustainStart = 0;
		sustainLength = 0;
		storedCycles = 1;
		sampleFreq = frequency_table[1];

		// permanent var assignments
		channel = myChannel;					// forever fixed

		// dynamic vars
		priority = -1;
		eState = States.FX_DORMANT;
		markerPresent = false;

		// queue vars
		queuePos = 0;
		queue = new List<List<object>>();
		queueRep = new List<List<object>>();

		// fresh start vars
		coreFreq = 1;
		lastSample = 0;
		lastSample2 = 0;
		samplePos = 0;
		keyChange = 0;
		advStep = 1.0;
		// Picks up the tempo last applied to all channels.
		tempoMultiplier = tempoBaseMultiplier;
		targetFreq = 1.0;
		freqStepType = FreqSteps.FS_NONE;
		freqStep = 0.0;
		freqRatchet = 1.0;
		freqRatchetTimeout = 0.0;
		freqStepTimeLeft = 0;
		pitchBendPos = 0;
		pitchBendMult = 1.0;
		pitchBendDiffPer = 0;
		pitchBendTarget = 0;
		samplesLeft = 0;
		curDuration = T1_DURATION;
		tieDuration = 0;
		curOctave = 4;
		tick64Count = 0;
		tick64CountSize = 2;
		waitBeatMarker = false;
		baseVolPos = 40.0;
		baseVolMultiplier = 0.25;
		masterVolPos = 50.0;
		masterVolMultiplier = 1.0;
		masterVolPosDiffPer = 0.0;
		masterVolPosTarget = 1.0;
		panValue = 0;
		lPanFrac = 1.0;
		rPanFrac = 1.0;
		envelopeMultiplier = 0.0;
		attackRate = 25.0/1000;
		attackDur = getDurFromRate(attackRate);
		decayRate = 0.00;						// off
		decayDur = getDurFromRate(decayRate);
		releaseRate = 5.0/1000;
		releaseDur = getDurFromRate(releaseRate);
		sustainLevel = 1.0;
		attackTrigger = 0.0;
		decayTrigger = 0.0;
		releaseTrigger = 0.0;
		echoMultiplier = 0.0;
		echoDelay = 0.0;
		echoTrigger = -1;
		repeatName = "";
		repChannel = -1;
		repeatIntraWriteLoc = -1;
		repMarkerName = "";
		repMarkerCount = -1;
		autoRepeat = false;
		retriggerCount = 0;
		retriggerTime = 0;
		retriggerTimeout = 0;
		noteCutTimeout = 0;
		vibratoWF = WarbleTypes.WT_NONE;
		vibratoAmpFrac = 0.0;
		vibratoAdvStep = 1.0;
		vibratoPos = 0;
		vibratoFrac = 0.0;
		tremoloWF = WarbleTypes.WT_NONE;
		tremoloAmpFrac = 0.0;
		tremoloAdvStep = 1.0;
		tremoloPos = 0;
		tremoloFrac = 0.0;
		arpTime = 0;
		arpTimeout = 0;
		// Three slots, so an arpeggio cycles through at most three pitches.
		arpSteps = new double[] { 1.0, 1.0, 1.0 };
		numArpSteps = 1;
		arpFreqIdx = 0;
	}
	/// <summary>
	/// Applies the same per-channel stop that stopAllChannels does, but to this channel only.
	/// </summary>
	public void stopChannel() {
		eState = States.FX_DORMANT;
		queue.Clear();
		queuePos = 0;
		priority = -1;
		waitBeatMarker = false;
		arpTime = 0;
	}
	/// <summary>
	/// startEnvelopeFreq, percussionNote and playNamedSample call this after setting src to
	/// FX_ENVELOPE or FX_PERCUSSION. The copy therefore lands in the matching echo state, whose
	/// empty queue makes it dormant after one note. Its volume is the source's times
	/// echoMultiplier, and its envelope triggers are rebuilt from curDuration.
	/// </summary>
	public void echoExisting(Fx src) {	// most of this reading is just copying, but the final bit is echo trigger setting
		instruments = copyInstruments(src.instruments);
		samples = src.samples;
		sustainStart = src.sustainStart;
		sustainLength = src.sustainLength;
		storedCycles = src.storedCycles;
		sampleFreq = src.sampleFreq;
		eState = (States)((int)src.eState + 4);
		queuePos = 0;
		queue.Clear();
		coreFreq = src.coreFreq;
		samplePos = 0;
		curDuration = src.curDuration;
		tieDuration = 0;
		advStep = src.advStep;
		baseVolMultiplier = src.baseVolMultiplier * src.echoMultiplier;
		masterVolPosDiffPer = 0;
		// Setting the target to the current position stops any fade the echo channel had.
		masterVolPosTarget = masterVolPos;
		echoMultiplier = src.echoMultiplier;
		envelopeMultiplier = 0;
		curOctave = src.curOctave;
		samplesLeft = (int)curDuration;
		attackTrigger = (int)(samplesLeft - src.attackDur);
		decayTrigger = (int)(samplesLeft - src.attackDur - src.decayDur);
		releaseTrigger = (int)src.releaseDur;
		// The number of silent samples to wait. For example, 0.25 s at 44100 gives 11025.
		echoTrigger = (int)(SR*src.echoDelay);
		markerPresent = false;
	}
	/// <summary>
	/// Drops already played entries so the list stays short. This is skipped when a marker is
	/// present, because findMarker returns absolute indexes that GOTO and REPEAT may jump back to.
	/// </summary>
	public void economizeQueue() {
		if ((!markerPresent) && (queuePos > 0) && (queuePos <= queue.Count)) {
			queue = queue.GetRange(queuePos, queue.Count - queuePos);
			queuePos = 0;
		}
	}
	public void eraseQueueForRepeat() {
		queue.Clear();
		queuePos = 0;
		eState = States.FX_DORMANT;
		markerPresent = false;
	}
	/// <summary>
	/// Once this buffer's writeCursor reaches the sync point, the parked queue replaces the live
	/// one. writeCursor is rewound to that point so the new ops render from there, and true makes
	/// writeFromQueue fill the buffer again.
	/// </summary>
	public bool checkIntraRepeat() {
		if (repChannel != -1) {
			if (writeCursor >= repeatIntraWriteLoc) {
				queue.Clear();
				queue.AddRange(queueRep);
				queuePos = 0;
				eState = States.FX_NEXTNOTE;
				writeCursor = repeatIntraWriteLoc;
				queueRep.Clear();
				repChannel = -1;
				repeatIntraWriteLoc = -1;
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Renders one buffer for this channel, starting at frame 0. writeSizeLeft counts the frames
	/// still free, so each handler runs until its region ends or the buffer is full. A dormant
	/// channel stops at once and adds nothing to mixBuf. The return value is always mixLimit.
	/// </summary>
	public int writeFromQueue() {
		writeCursor = 0;
		do {		// repeats only when an intra-repeat restarts the queue mid-buffer
			writeSizeLeft = mixLimit - (writeCursor>>1);
			writeLimit = mixLimit;

			while (writeSizeLeft > 0) {
				switch (eState) {
					case States.FX_DORMANT:
						writeSizeLeft = 0;
						break;

					case States.FX_NEXTNOTE:
						// The queue is exhausted, so the channel goes dormant at priority -1 and
						// any P code can claim it again.
						if (queuePos >= queue.Count) {
							queue.Clear();
							eState = States.FX_DORMANT;
							priority = -1;
							markerPresent = false;
							writeSizeLeft = 0;		// force it
						}
						else if (!prepNextNote()) {	// return FALSE if prepNextNote() had trouble
							queue.Clear();
							eState = States.FX_DORMANT;
							priority = -1;
							markerPresent = false;
							writeSizeLeft = 0;		// force it
						}
						break;

					case States.FX_ENVELOPE:
						writeEnvelopeRegion();
						break;

					case States.FX_REST:
						writeRestRegion();
						break;

					case States.FX_PERCUSSION:
						writePercussionRegion();
						break;

					// this last chunk advances and tests the echo trigger.  If the target echo point is hit, we drop back
					// to the matching non-echo state and move on.
					case States.FX_ECHO_ENVELOPE:
					case States.FX_ECHO_PERCUSSION:
						// Writes silent frames, which still advance writeCursor, while counting
						// down echoTrigger. It then drops 4 to the plain state and plays the
						// copied note in the same buffer.
						while ((writeSizeLeft > 0) && (echoTrigger > 0)) {
							writeSizeLeft--;
							echoTrigger--;
							mixFloat(0);
						}
						if (echoTrigger <= 0) {
							echoTrigger = 0;
							eState = (States)((int)eState - 4);
						}
						break;
				}
			}
		} while (checkIntraRepeat());
		return writeLimit;
	}
	/// <summary>
	/// For each frame: interpolate the waveform, advance the read position, apply the sweep, pitch
	/// bend, fade, cut, retrigger, vibrato, tremolo and arpeggio, then apply the envelope. Example:
	/// samplePos 2.25 between samples 0.4 and 0.8 gives 0.5. It returns true when the note ends and
	/// false when the buffer fills first.
	/// </summary>
	public bool writeEnvelopeRegion() {		// sections directly calling init those vars each time!  reduces overhead.
		int loi;
		double v0, v1;
		int sampleLen = samples.Length;
		while (writeSizeLeft > 0) {
			loi = (int)samplePos;
			if (loi < sampleLen - 1) {
				v0 = samples[loi];
				v1 = samples[loi+1];
			}
			else {
				// At the last index, the value is interpolated toward samples[sustainStart],
				// because sampleLen - sustainLength equals sustainStart; this joins the loop
				// without a jump.
				if (loi == sampleLen - 1) {
					v0 = samples[loi];
					v1 = samples[sampleLen - sustainLength];		// start of sustain section or end of array if same
				}
				else {
					// Past the end, the read position wraps back by one sustain loop length.
					samplePos -= sustainLength;
					loi = (int)samplePos;
					v0 = samples[loi];
					v1 = samples[loi+1];
				}
			}
			v0 = (v1 - v0) * (samplePos - loi) + v0;
			// Pitch bend and vibrato scale the step of the next sample, not the pitch of this one.
			samplePos += advStep * pitchBendMult * (1.0 + vibratoFrac);
			samplesLeft--;
			writeSizeLeft--;

			// wrap up freq adjusters before envelope is thought about
			switch (freqStepType) {
				// Every freqRatchet samples, coreFreq is scaled by freqStep and clamped at
				// targetFreq when the target is nonzero. With a ratchet below 1, the timeout is at
				// or below 0 on every sample, so the step happens each sample.
				case FreqSteps.FS_MULTIPLY:
					freqRatchetTimeout--;
					if (freqRatchetTimeout <= 0) {
						freqRatchetTimeout = freqRatchet;
						coreFreq *= freqStep;

						// test limits
						if (targetFreq != 0) {
							if (((freqStep > 1) && (coreFreq >= targetFreq)) || ((freqStep < 1) && (coreFreq <= targetFreq))) {
								freqStepType = FreqSteps.FS_NONE;
								coreFreq = targetFreq;
							}
						}
					}
					advStep = coreFreq/sampleFreq;
					break;

				case FreqSteps.FS_FREQ_ADD:
					freqRatchetTimeout--;
					if (freqRatchetTimeout <= 0) {
						freqRatchetTimeout = freqRatchet;
						coreFreq += freqStep;

						// test limits
						if (targetFreq != 0) {
							if (((freqStep > 0) && (coreFreq >= targetFreq)) || ((freqStep < 0) && (coreFreq <= targetFreq))) {
								freqStepType = FreqSteps.FS_NONE;
								coreFreq = targetFreq;
							}
						}
					}
					advStep = coreFreq/sampleFreq;
					break;

				case FreqSteps.FS_WL_ADD:
					freqRatchetTimeout--;
					if (freqRatchetTimeout <= 0) {
						freqRatchetTimeout = freqRatchet;
						// freqStep is added to 1.19318e+06/coreFreq, so a positive step lowers the
						// frequency; that is why this limit test is reversed.
						coreFreq = 1.19318e+06/(1.19318e+06/coreFreq + freqStep);

						// test limits
						if (targetFreq != 0) {
							if (((freqStep > 0) && (coreFreq <= targetFreq)) || ((freqStep < 0) && (coreFreq >= targetFreq))) {
								freqStepType = FreqSteps.FS_NONE;
								coreFreq = targetFreq;
							}
						}
					}
					advStep = coreFreq/sampleFreq;
					break;
			}
			// Ends the sweep after timeLimit samples even when the target has not been reached.
			if (freqStepType != FreqSteps.FS_NONE) {
				// freqStepTimeLeft counts samples.
				freqStepTimeLeft--;
				if (freqStepTimeLeft <= 0) {
					freqStepType = FreqSteps.FS_NONE;
				}
			}

			// handle pitchBend
			if (pitchBendPos != pitchBendTarget) {
				// Moves by pitchBendDiffPer per sample and clamps at the target.
				// exp(pos*0.05776226093) equals 2^(pos/12), so pos counts semitones: 12 doubles
				// the frequency.
				pitchBendPos += pitchBendDiffPer;

				// need to cap values
				if ((pitchBendDiffPer > 0) && (pitchBendPos > pitchBendTarget)) pitchBendPos = pitchBendTarget;
				if ((pitchBendDiffPer < 0) && (pitchBendPos < pitchBendTarget)) pitchBendPos = pitchBendTarget;
				pitchBendMult = Math.Exp(pitchBendPos * 0.05776226093); 	// factor - 2^(100/1200)
			}

			// handle master volume
			if (masterVolPos != masterVolPosTarget) {
				// During a fade, the truncated position picks the multiplier, and the base volume
				// is refolded with it. The clamp to the target comes after the lookup.
				masterVolPos += masterVolPosDiffPer;
				masterVolPos = clipVal(masterVolPos, 0, 50);
				masterVolMultiplier = volume_table[(int)masterVolPos];
				baseVolMultiplier = volume_table[(int)baseVolPos] * masterVolMultiplier;

				// need to cap values
				if ((masterVolPosDiffPer > 0) && (masterVolPos > masterVolPosTarget)) masterVolPos = masterVolPosTarget;
				if ((masterVolPosDiffPer < 0) && (masterVolPos < masterVolPosTarget)) masterVolPos = masterVolPosTarget;
			}

			// When the cut timer runs out, releaseTrigger is set to the current samplesLeft, so
			// the envelope enters release now.
			if (noteCutTimeout > 0) {
				if (--noteCutTimeout <= 0) {
					releaseTrigger = samplesLeft;
				}
			}

			// Every retriggerTime samples, up to retriggerCount times, only samplePos is reset;
			// envelopeMultiplier keeps its value.
			if (retriggerCount > 0) {
				if (--retriggerTimeout <= 0) {
					retriggerCount--;
					retriggerTimeout = retriggerTime;

					// forced retrigger envolope restart
					samplePos = 0;
				}
			}

			// The phase runs from 0 to 1, advancing vibratoAdvStep per sample. vibratoAdvStep is
			// rate/SR, so a 5 Hz vibrato at 44100 steps about 0.000113. Square is +amp for the
			// first half. Sawtooth runs from -amp to +amp. Triangle goes from -amp at 0 to +amp at
			// 0.5 and back.
			if ((vibratoWF != WarbleTypes.WT_NONE) && (vibratoAmpFrac > 0)) {
				vibratoPos += vibratoAdvStep;
				if (vibratoPos >= 1) vibratoPos -= 1;
				switch (vibratoWF) {
					case WarbleTypes.WT_SINE:
						vibratoFrac = vibratoAmpFrac * Math.Sin(Math.PI*2*vibratoPos);
						break;

					case WarbleTypes.WT_SQUARE:
						vibratoFrac = ((vibratoPos < 0.5) ? vibratoAmpFrac : -vibratoAmpFrac);
						break;

					case WarbleTypes.WT_SAWTOOTH:
						vibratoFrac = ((vibratoPos * 2.0 - 1.0) * vibratoAmpFrac);
						break;

					case WarbleTypes.WT_RANDOM:		// this may need some smoothing!
						vibratoFrac = ((randWarble.NextDouble()*2 - 1) * vibratoAmpFrac);
						break;

					case WarbleTypes.WT_TRIANGLE:
						if (vibratoPos < 0.5) {
							vibratoFrac = (vibratoPos*4 - 1.0) * vibratoAmpFrac;
						}
						else {
							vibratoFrac = (3.0 - vibratoPos*4) * vibratoAmpFrac;
						}
						break;
				}
			}
			else {
				vibratoFrac = 0;
			}

			// Uses the same waveforms as vibrato, but the result scales the output gain by (1 +
			// tremoloFrac) instead of the playback rate.
			if ((tremoloWF != WarbleTypes.WT_NONE) && (tremoloAmpFrac > 0)) {
				tremoloPos += tremoloAdvStep;
				if (tremoloPos >= 1) tremoloPos -= 1;
				switch (tremoloWF) {
					case WarbleTypes.WT_SINE:
						tremoloFrac = tremoloAmpFrac * Math.Sin(Math.PI*2*tremoloPos);
						break;

					case WarbleTypes.WT_SQUARE:
						tremoloFrac = ((tremoloPos < 0.5) ? tremoloAmpFrac : -tremoloAmpFrac);
						break;

					case WarbleTypes.WT_SAWTOOTH:
						tremoloFrac = ((tremoloPos * 2.0 - 1.0) * tremoloAmpFrac);
						break;

					case WarbleTypes.WT_RANDOM:		// this may need some smoothing!
						tremoloFrac = ((randWarble.NextDouble()*2 - 1) * tremoloAmpFrac);
						break;

					case WarbleTypes.WT_TRIANGLE:
						if (tremoloPos < 0.5) {
							tremoloFrac = (tremoloPos*4 - 1.0) * tremoloAmpFrac;
						}
						else {
							tremoloFrac = (3.0 - tremoloPos*4) * tremoloAmpFrac;
						}
						break;
				}
			}
			else {
				tremoloFrac = 0;
			}

			// Every arpTime samples, this cycles to the next of numArpSteps pitches and sets
			// advStep directly; pitch bend and vibrato still scale it.
			if (arpTime > 0) {
				if (--arpTimeout <= 0) {
					if (++arpFreqIdx >= numArpSteps) {
						arpFreqIdx = 0;
					}
					arpTimeout = arpTime;
					advStep = arpSteps[arpFreqIdx];
				}
			}

			// environment stuff is below, might terminate FX_ENVELOPE region
			if (samplesLeft <= 0) {
				lastSample = 0;
				lastSample2 = 0;
				mixFloat(0);
				if (echoTrigger == -1) {
					eState = States.FX_NEXTNOTE;
				}
				else {
					eState = States.FX_DORMANT;
					priority = -1;
				}
				return true;
			}

			// Attack raises the multiplier to 1 over the first attackDur samples. Decay lowers it
			// toward sustainLevel. Sustain holds it there, and release lowers it over the last
			// releaseDur samples. Example: 1000 samples with the defaults gives attackTrigger 960,
			// decayTrigger 960 and releaseTrigger 200.
			if ((samplesLeft > attackTrigger) && (envelopeMultiplier < 1.0)) {		// attack region
				envelopeMultiplier += attackRate;
				if (envelopeMultiplier > 1) envelopeMultiplier = 1.0;
			}
			else if ((samplesLeft > decayTrigger) && (envelopeMultiplier > sustainLevel)) { // decay region
				envelopeMultiplier -= decayRate;
			}
			else if (samplesLeft > releaseTrigger) {
				envelopeMultiplier = sustainLevel;
			}
			else if (envelopeMultiplier > 0.0) {					// release region
				envelopeMultiplier -= releaseRate;
			}
			else {
				// Once release has reached zero, the rest of the note is written as silence.
				v0 = 0.0;
				if (samplesLeft <= 0) {
					mixFloat(0);
					arpTime = 0;
					if (echoTrigger == -1) {
						eState = States.FX_NEXTNOTE;
					}
					else {
						eState = States.FX_DORMANT;
						priority = -1;
					}
					return true;
				}
			}
			mixFloat(v0 * envelopeMultiplier * baseVolMultiplier * (1.0 + tremoloFrac));
			lastSample2 = lastSample;
			lastSample = v0;
		}
		return false;
	}
	/// <summary>
	/// Writes exactly samplesLeft silent frames, because the count drops before the test. For
	/// example, 3 gives three frames, the last one written as it returns.
	/// </summary>
	public bool writeRestRegion() {
		// ALL of these REST notes, whether echo or standard, start with no echo trigger set
		while (writeSizeLeft > 0) {
			samplesLeft--;
			writeSizeLeft--;
			if (samplesLeft <= 0) {
				eState = States.FX_NEXTNOTE;
				mixFloat(0);
				return true;
			}

			mixFloat(0);
		}
		return false;
	}
	/// <summary>
	/// Plays the sample once at its own rate with no envelope or tremolo. After the end of the
	/// sample, it slopes from the last sample to 0, then writes silence. The hit lasts samplesLeft
	/// frames, taken from the duration codes, not from the sample length.
	/// </summary>
	public bool writePercussionRegion() {
		int loi;
		double v0, v1;
		int sampleLen = samples.Length;
		while (writeSizeLeft > 0) {
			loi = (int)samplePos;

			if (loi < sampleLen - 1) {
				v0 = samples[loi];
				v1 = samples[loi + 1];
			}
			else {
				v0 = loi < sampleLen ? samples[sampleLen - 1] : 0;
				v1 = 0;
			}
			v0 = ((v1 - v0) * (samplePos - loi) + v0) * baseVolMultiplier;;
			samplePos += advStep;
			samplesLeft--;
			writeSizeLeft--;

			if (noteCutTimeout > 0) {
				if (--noteCutTimeout <= 0) {
					// Moving past the end makes the rest of the hit silent.
					samplePos = sampleLen;		// force end of note
				}
			}

			if (retriggerCount > 0) {
				if (--retriggerTimeout <= 0) {
					retriggerCount--;
					retriggerTimeout = retriggerTime;

					// forced retrigger - also needed if retriggering a LIVE note
					samplePos = 0;
				}
			}

			// wind up beat - or if the final loop cycle
			if (samplesLeft <= 0) {
				// When autoRepeat is on and repeats remain, the sample restarts for one more
				// sample length instead of ending the hit.
				if (autoRepeat && repMarkerCount > 1) {
					samplePos = 0;
					samplesLeft = sampleLen;
					repMarkerCount--;
				}
				else {
					mixFloat(0);
					if (echoTrigger == -1) {
						eState = States.FX_NEXTNOTE;
					}
					else {
						eState = States.FX_DORMANT;
						priority = -1;
					}
					return true;
				}
			}

			mixFloat(v0);
		}
		return false;
	}
	/// <summary>
	/// Adds to, rather than overwrites, the L then R slots, and advances writeCursor by 2. Every
	/// write path, silence included, calls this so writeCursor keeps pace with time.
	/// </summary>
	public void mixFloat(double sample) {
		mixBuf[writeCursor++] += sample * lPanFrac;
		mixBuf[writeCursor++] += sample * rPanFrac;
	}
	/// <summary>
	/// Returns the index of the first STARTMARKER entry with this name in the current queue, or -1
	/// if there is none.
	/// </summary>
	public int findMarker(string markerName) {
		int cnt = queue.Count;
		for (int i=0; i<cnt; i++) {
			if ((int)queue[i][0] == (int)Codes.OP_SET_MARKER) {
				if (queue[i][1] as string == markerName)
					return i;
			}
		}
		return -1;
	}
	/// <summary>
	/// Executes one entry and advances queuePos. Only note, rest, percussion, sweep and sample
	/// entries leave FX_NEXTNOTE, so writeFromQueue keeps calling this without using any samples
	/// until one does. Letter-code arguments arrive as ints and Y-code arguments as doubles or name
	/// strings.
	/// </summary>
	public bool prepNextNote() {
		List<object> queueItem = (queue[queuePos++] as List<object>);
		switch ((int)queueItem[0]) {		// first item is OP_CODE
			// first section is DURATION and OCTAVE set commands
			case (int)Codes.OP_SET_DURATION:
				tick64CountSize = (int)queueItem[1];
				// For example, a quarter (16) at 44100 with multiplier 1 gives 16*1205.859375 =
				// 19293.75 samples. A tempo change only takes effect at the next duration code,
				// since curDuration is computed here.
				curDuration = T64_DURATION * tempoMultiplier * tick64CountSize;
				break;
			case (int)Codes.OP_MOD_DURATION:
				curDuration *= (double)(queueItem[1]);
				break;
			case (int)Codes.OP_TIE_DURATION:
				tieDuration += curDuration;
				curDuration = 0;
				break;
			case (int)Codes.OP_SET_OCTAVE:
				// Absolute octaves are clipped to absOctaveMin..absOctaveMax, and relative moves
				// to relOctaveMin..relOctaveMax, which is 2..7 by default.
				curOctave = clipVal((int)queueItem[1], absOctaveMin, absOctaveMax);
				break;
			case (int)Codes.OP_MOD_OCTAVE:
				curOctave = clipVal((curOctave + (int)queueItem[1]), relOctaveMin, relOctaveMax);
				break;
			case (int)Codes.OP_RESET_OCTAVE_AND_DUR:
				curOctave = 4;
				curDuration = T1_DURATION * tempoMultiplier;
				tieDuration = 0;
				tick64CountSize = 2;
				pitchBendPos = 0;
				pitchBendMult = 1.0;
				pitchBendDiffPer = 0;
				pitchBendTarget = 0;
				break;

			// class operations that can impact channel or note directly-ish
			case (int)Codes.OP_STOP_CHANNEL:
				// Returning false makes writeFromQueue clear this queue and set the channel
				// dormant.
				arpTime = 0;
				return false;			// halt queue operations

			case (int)Codes.OP_STOP_CHANNELS:
				// stopAllChannels clears every queue, this channel's included, before the false
				// return.
				stopAllChannels();
				return false;			// halt queue operations

			case (int)Codes.OP_RELATIVE_TEMPO_ADJUST:
				// Recovers the current tempo as ASSUMED_TEMPO/tempoMultiplier, adds the argument
				// and clips to 1..999. For example, multiplier 1 plus 10 gives 147.14 and a
				// multiplier of about 0.932. Only this channel changes.
				tempoPos = clipVal(ASSUMED_TEMPO/tempoMultiplier + (double)queueItem[1], 1, 999);
				tempoMultiplier = ASSUMED_TEMPO / tempoPos;
				break;
			case (int)Codes.OP_RELATIVE_VOLUME_ADJUST:
				baseVolPos = clipVal(baseVolPos + (double)queueItem[1], 0, 50);
				baseVolMultiplier = volume_table[(int)baseVolPos] * masterVolMultiplier;
				break;
			case (int)Codes.OP_KEY_CHANGE_ADJUST:
				// A number of semitones that letteredNote adds to each note's table index.
				keyChange = (int)(double)queueItem[1];
				break;
			case (int)Codes.OP_SET_VOLUME:
				baseVolPos = clipVal((int)queueItem[1], 0, 50);;
				baseVolMultiplier = volume_table[(int)baseVolPos] * masterVolMultiplier;
				break;

			case (int)Codes.OP_SET_ECHO:
				// The echo level is a volume_table index, and the delay is given in seconds.
				echoMultiplier = volume_table[clipVal((int)queueItem[1], 0, 50)];
				echoDelay = clipVal((double)queueItem[2], 0, 100000);
				break;

			case (int)Codes.OP_VOLUME_FADE:
				// The arguments are the target index, the seconds, the first channel and the last
				// channel. Each channel in range gets a per-sample step of (target -
				// current)/(secs*SR), and 0 seconds applies the whole change in one sample. For
				// example, 50 to 0 over 2 s at 44100 gives -50/88200.
				for (int i=0; i < MAX_CHANNEL; i++) {
					if ((i >= (int)(double)queueItem[3]) && (i <= (int)(double)queueItem[4])) {
						Fx fx1 = fxEnv[i];
						fx1.masterVolPosTarget = (double)queueItem[1];
						fx1.masterVolPosDiffPer = fx1.masterVolPosTarget - fx1.masterVolPos;
						if ((double)queueItem[2] > 0) {
							fx1.masterVolPosDiffPer /= ((double)(queueItem[2]) * 44100 / SR_PREF_RATIO);
						}
					}
				}
				break;

			case (int)Codes.OP_SET_TEMPO:
				// A non-positive tempo is ignored. For example, 120 gives a multiplier of
				// 137.142857143/120 ≈ 1.143, about 14% longer notes.
				if ((double)queueItem[1] > 0) {
					tempoPos = clipVal((double)queueItem[1], 1, 999);
					tempoMultiplier = ASSUMED_TEMPO / tempoPos;
					if ((int)queueItem[2] == 0) {		// without a trailing colon the tempo applies to all channels
						updateAllTempo(tempoMultiplier);
					}
				}
				break;
			case (int)Codes.OP_POST_REST:		// DUMMY NOTE: just implement it
				// Banked tie time is added, so a tied rest lasts both durations.
				eState = States.FX_REST;
				tick64Count += tick64CountSize;
				curDuration += tieDuration;
				tieDuration = 0;
				samplesLeft = (int)curDuration;
				break;
			case (int)Codes.OP_POST_LETTERED_NOTE:
				letteredNote((int)queueItem[1]);
				break;
			case (int)Codes.OP_POST_PERCUSSION:
				percussionNote((int)queueItem[1]);
				break;

			// more esoteric commands are below
			case (int)Codes.OP_FREQ_CONST:
				// Takes Hz, clipped to 1..22050, and a length in seconds that ignores tempo.
				specFrequencyNote(clipVal((double)queueItem[1], 1, 22050), (double)queueItem[2]);
				break;
			case (int)Codes.OP_FREQ_CHANGE_MULT:
				// The arguments are the target, the sweep seconds and the pause seconds between
				// steps, each time clipped to 0..3600.
				freqSweepTimeLimit(FreqSteps.FS_MULTIPLY, clipVal((double)queueItem[1], 0.000000001, 1e+7), 
								clipVal((double)queueItem[2], 0, 3600), clipVal((double)queueItem[3], 0, 3600));
				break;
			case (int)Codes.OP_FREQ_CHANGE_ADD:
				freqSweepTimeLimit(FreqSteps.FS_FREQ_ADD, (double)queueItem[1], 
								clipVal((double)queueItem[2], 0, 3600), clipVal((double)queueItem[3], 0, 3600));
				break;
			case (int)Codes.OP_WL_CHANGE_ADD:
				freqSweepTimeLimit(FreqSteps.FS_WL_ADD, (double)queueItem[1], 
								clipVal((double)queueItem[2], 0, 3600), clipVal((double)queueItem[3], 0, 3600));
				break;
			case (int)Codes.OP_SET_PAN:
				// Negative values pull the right channel down and positive values the left. For
				// example, -0.5 gives L 1.0 and R 0.5.
				panValue = (double)queueItem[1];
				lPanFrac = panValue <= 0 ? 1 : (1.0 - panValue);
				rPanFrac = panValue >= 0 ? 1 : (1.0 + panValue);
				break;
			case (int)Codes.OP_PITCH_BEND:
				// The target is in semitones and the time in seconds; 0 seconds jumps in one
				// sample.
				pitchBendTarget = (double)queueItem[1];
				pitchBendDiffPer = pitchBendTarget - pitchBendPos;
				if ((double)queueItem[2] > 0) {
					pitchBendDiffPer /= ((double)(queueItem[2]) * 44100 / SR_PREF_RATIO);
				}
				break;
			case (int)Codes.OP_SET_ENVELOPE:	// attackRate, decayRate, sustainLevel, releaseRate
				// Rates are given as full-scale changes per second and turned into per-sample
				// steps; for example, attack 1000 at 44100 gives about 0.0227 per sample, which is
				// 44 samples. Decay only spans 1 - sustainLevel and release only sustainLevel, so
				// their durations are scaled to match.
				sustainLevel = clipVal((double)queueItem[3], 1e-06, 1.0);
				attackRate = clipVal((double)queueItem[1]/44100 * SR_PREF_RATIO, 1e-06, 100000);
				attackDur = getDurFromRate(attackRate);
				decayRate = clipVal((double)queueItem[2]/44100 * SR_PREF_RATIO, 0, 100000);
				decayDur = getDurFromRate(decayRate) * (1.0 - sustainLevel);
				releaseRate = clipVal((double)queueItem[4]/44100 * SR_PREF_RATIO, 1e-06, 100000);
				releaseDur = getDurFromRate(releaseRate) * sustainLevel;

				break;
			// warbles and special effects
			case (int)Codes.OP_NOTE_RETRIGGER:
				// The arguments are the number of restarts and the interval in seconds.
				retriggerCount = clipVal((int)(double)queueItem[1], 0, 100000000);
				retriggerTime = (int)(clipVal((double)queueItem[2], 0, 3600) * 44100 / SR_PREF_RATIO);
				retriggerTimeout = retriggerTime;
				break;
			case (int)Codes.OP_NOTE_CUT:
				noteCutTimeout = (int)(clipVal((double)queueItem[1], 0, 3600) * 44100 / SR_PREF_RATIO);
				break;

			case (int)Codes.OP_SET_VIBRATO:
				// The arguments are the waveform, an amount up to 5 and a rate in Hz (0.001..60).
				vibratoWF = (WarbleTypes)clipVal((int)(double)queueItem[1], -1, 4);
				vibratoAmpFrac = clipVal((double)queueItem[2], 0, 5);
				vibratoAdvStep = SR_PREF_RATIO / 44100 * clipVal((double)queueItem[3], 0.001, 60);
				break;

			case (int)Codes.OP_SET_TREMOLO:
				tremoloWF = (WarbleTypes)clipVal((int)(double)queueItem[1], -1, 4);
				tremoloAmpFrac = clipVal((double)queueItem[2], 0, 5);
				tremoloAdvStep = SR_PREF_RATIO / 44100 * clipVal((double)queueItem[3], 0.001, 60);
				break;

			case (int)Codes.OP_SET_ARPEGGIO:
				// The arguments are seconds per step and up to two extra pitches in Hz, each
				// divided by the current instrument's sampleFreq. Slot 0 is the pitch playing now,
				// and a zero argument leaves its slot out of the cycle.
				arpTime = (int)(clipVal((double)queueItem[1], 0, 3600)*44100/SR_PREF_RATIO);
				arpTimeout = arpTime;
				arpSteps[0] = advStep;
				numArpSteps = 1;
				if ((double)queueItem[2] != 0) {
					arpSteps[1] = clipVal((double)(queueItem[2]), 1, 22050)/sampleFreq;
					numArpSteps = 2;
				}
				if ((double)queueItem[3] != 0) {
					arpSteps[2] = clipVal((double)(queueItem[3]), 1, 22050)/sampleFreq;
					numArpSteps = 3;
				}
				break;

			// system commands below
			case (int)Codes.OP_SET_REPEAT_NAME:
				// When both the name and repeatQueue are non-empty, repeatQueue is parsed again
				// with this channel as the origin and writeCursor as the sync point. This
				// overwrites the shared parser state and chanCodeQueues.
				repeatName = queueItem[1] as string;
				if ((repeatName != "") && (repeatQueue != "")) {
					add2Queues(repeatQueue, writeCursor, channel);
				}
				break;

			case (int)Codes.OP_SET_MARKER:
				// The entry itself is what findMarker finds; executing it only blocks
				// economizeQueue.
				markerPresent = true;
				break;
						
			case (int)Codes.OP_GOTO_MARKER:
				// The next prepNextNote runs the marker entry itself. An unknown name is ignored.
				int curLoc = findMarker(queueItem[1] as string);
				if (curLoc == -1) break;
				queuePos = curLoc;
				break;
			
			case (int)Codes.OP_REPEAT_MARKER:
				curLoc = findMarker(queueItem[1] as string);
				if (curLoc == -1) break;

				// The first hit, or a hit on a different marker, loads the count and jumps, and
				// each later hit decrements and jumps while the count stays above 0. With count 3,
				// the body between marker and repeat plays 4 times, then the counter resets.
				if ((repMarkerCount <= -1) || (repMarkerName != (queueItem[1] as string))) {
					repMarkerName = queueItem[1] as string;
					repMarkerCount = (int)(double)queueItem[2];
					if (repMarkerCount <= 0) break;
					queuePos = curLoc;
				}
				else {
					if (--repMarkerCount > 0) {
						queuePos = curLoc;
					}
					else {
						repMarkerName = "";
						repMarkerCount = -1;
					}
				}
				break;

			case (int)Codes.OP_SET_A_STANDARD:
				// Applies to every channel through aStandardMult; for example, 432 gives 0.9818.
				aStandard = clipVal((double)queueItem[1], 1, 10000);
				aStandardMult = aStandard/440.0;
				break;

			case (int)Codes.OP_SET_TIME_SIG:
				// These values are only stored in statics.
				timeSigNum = clipVal((int)(double)queueItem[1], 1, 10000);
				timeSigDenom = clipVal((int)(double)queueItem[2], 1, 10000);
				break;

			case (int)Codes.OP_SET_KEY_SIG:
				keySigCount = clipVal((int)(double)queueItem[1], -7, 7);
				keySigMinor = clipVal((int)(double)queueItem[2], 0, 1);
				break;
			case (int)Codes.OP_SET_OCTAVE_RANGE_ABS:
				// Sets the static clip ranges shared by all channels.
				absOctaveMin = clipVal((int)(double)queueItem[1], 0, 10);
				absOctaveMax = clipVal((int)(double)queueItem[2], 0, 10);
				break;
			case (int)Codes.OP_SET_OCTAVE_RANGE_REL:
				relOctaveMin = clipVal((int)(double)queueItem[1], 0, 10);
				relOctaveMax = clipVal((int)(double)queueItem[2], 0, 10);
				break;

			case (int)Codes.OP_SET_INSTRUMENT:
				// The name indexes defaultInstrumentNames, and the same index is used in
				// defaultInstrumentSet. The second argument is the setInstrument override mode: 0,
				// 1 or 2.
				int k = defaultInstrumentNames.IndexOf(queueItem[1] as string);
				if (k == -1) break;
				setInstrument(defaultInstrumentSet[k], (int)(double)queueItem[2]);
				break;

			case (int)Codes.OP_FULL_RESET:
				// fullReset has just emptied this queue, so writeFromQueue makes the channel
				// dormant next.
				fullReset();
				return true;

			case (int)Codes.OP_NAMED_SAMPLE:
				// The argument is the sample length in seconds.
				playNamedSample(queueItem[1] as string, clipVal((double)queueItem[2], 0.001, 10000000));
				return true;
		}
		return true;
	}
	/// <summary>
	/// octave_table[4] is 1, so octave 4 plays the table as it stands, with index 10 at 440 Hz.
	/// With a key change, the index is wrapped into 0..12 and the octave carried: A (10) + 5 = 15
	/// becomes D (3), one octave up. The octave is clipped only on that path.
	/// </summary>
	public void letteredNote(int idx) {
		int newo;
		double tempFreq;
		tick64Count += tick64CountSize;

		newo = curOctave;
		if (keyChange != 0) {
			idx += keyChange;
			while(idx < 0) {
				newo--;
				idx += 12;
			}
			while(idx > 12) {
				newo++;
				idx -= 12;
			}
			newo = clipVal(newo, absOctaveMin, absOctaveMax);
		}

		tempFreq = frequency_table[idx];
		coreFreq = (tempFreq * octave_table[newo])*aStandardMult;
		curDuration += tieDuration;
		tieDuration = 0;
		samplesLeft = (int)curDuration;
		startEnvelopeFreq();
	}
	/// <summary>
	/// Length is in seconds regardless of tempo; a zero or negative length still plays 1 sample.
	/// </summary>
	public void specFrequencyNote(double freq, double secsDur) {
		freq *= aStandardMult;
		coreFreq = freq;
		if (secsDur <= 0) {
			samplesLeft = 1;
		}
		else {
			samplesLeft = (int)(secsDur * 44100 / SR_PREF_RATIO);
		}
		startEnvelopeFreq();
	}
	/// <summary>
	/// Converts times to samples and works out the step so the target is reached at the end of the
	/// sweep, starting from whatever coreFreq the last note left. For example, FREQMULT from 440 to
	/// 880 over 1 s at 44100 gives a step of 2^(1/44100), about 1.0000157. A zero time starts no
	/// note, and the queue moves on.
	/// </summary>
	public void freqSweepTimeLimit(FreqSteps sweepType, double target, double timeLimit, double pauseTime) {
		if (timeLimit <= 0) {
			// kill the no-duration note in a punchy way
			freqStepType = FreqSteps.FS_NONE;
			return;
		}
		timeLimit *= 44100 / SR_PREF_RATIO;
		pauseTime *= 44100 / SR_PREF_RATIO;

		freqStepType = sweepType;
		freqRatchet = pauseTime;
		freqRatchetTimeout = pauseTime;
		freqStepTimeLeft = timeLimit;
		targetFreq = target;

		if (pauseTime >= 1) {		// negative time not possible, cleared earlier
			// With a pause, the frequency moves once per pause, so the step below is worked out
			// over timeLimit/pauseTime steps; the note still lasts timeLimit samples.
			timeLimit /= pauseTime;
		}

		if (sweepType == FreqSteps.FS_MULTIPLY) {	// target/current = step^(duration), so step = (target/current)^(1./duration)
			freqStep = Math.Pow((target/coreFreq), 1.0/timeLimit);
		}
		else if (sweepType == FreqSteps.FS_FREQ_ADD) {	// target = current + duration*step, so step = (target - current) / duration
			freqStep = (target - coreFreq)/timeLimit;
		}
		else {
			freqStep = 1.19318e+06 * (1.0/target - 1.0/coreFreq)/timeLimit;	// (1.0/current + duration*step = 1.0/target), so step = (1.0/target - 1.0/current)/duration
		}
		// The note lasts exactly as long as the sweep.
		samplesLeft = (int)freqStepTimeLeft;			// this goes into envelopes
		startEnvelopeFreq();
	}
	/// <summary>
	/// The caller sets coreFreq and samplesLeft before this runs. The first instrument whose
	/// [lowFreq, highFreq) contains coreFreq is chosen, otherwise the first instrument, so the list
	/// must not be empty. Example for advStep: an 880 Hz note on a 440 Hz sample gives a step of
	/// 2.0.
	/// </summary>
	public void startEnvelopeFreq() {
		eState = States.FX_ENVELOPE;

		samplePos = 0;
		envelopeMultiplier = 0.0;
		lastSample = 0;
		lastSample2 = 0;
		autoRepeat = false;

		// auto select instrument by frequency range
		
		int i = 0;
		for (; i<instruments.Count; i++) {
			if ((coreFreq >= instruments[i].lowFreq) && (coreFreq < instruments[i].highFreq)) {
				setInstrument(instruments[i]);
				break;
			}
		}
		if (i >= instruments.Count) {		// no range matched, fall back to the first instrument
			setInstrument(instruments[0]);
		}
		// The triggers use the durations of the instrument just selected.
		attackTrigger = (int)(samplesLeft - attackDur);
		decayTrigger = (int)(samplesLeft - attackDur - decayDur);
		releaseTrigger = (int)releaseDur;
		advStep = coreFreq/sampleFreq;

		// And do this after the instrument override above!
		arpSteps[0] = advStep;

		// triggered at -1 for standard notes, 0 for Echo notes
		echoTrigger = -1;		// !!! applies to instrumental and envelope notes ONLY
		// The echo is started last so echoExisting copies this note's finished state.
		if ((echoDelay > 0) && (echoMultiplier > 0)) {
			startEchoTrace(channel);
		}
	}
	/// <summary>
	/// The tick is counted even when the index is invalid. No envelope applies, and the length
	/// comes from curDuration plus any banked tie.
	/// </summary>
	public void percussionNote(int idx) {
		tick64Count += tick64CountSize;
		if (idx < 0 || (idx >= percussionSet.Count)) return;
		if (percussionSet[idx] == null) return;

		setInstrument(percussionSet[idx]);
		eState = States.FX_PERCUSSION;
		curDuration += tieDuration;
		tieDuration = 0;
		samplesLeft = (int)curDuration;
		samplePos = 0;
		advStep = 1.0;

		// triggered at -1 for standard notes, 0 for Echo notes
		echoTrigger = -1;		// !!! applies to instrumental and envelope notes ONLY
		autoRepeat = false;
		if ((echoDelay > 0) && (echoMultiplier > 0)) {
			startEchoTrace(channel);
		}
	}
	/// <summary>
	/// Length is in seconds; override mode 0 leaves the instrument list alone.
	/// </summary>
	public void playNamedSample(string nm, double secTime) {
		if (!namedSamples.ContainsKey(nm)) return;

		tick64Count += 1;		// for timing purposes
		setInstrument(namedSamples[nm], 0);
		eState = States.FX_PERCUSSION;
		samplesLeft = (int)(secTime * 44100 / SR_PREF_RATIO);
		samplePos = 0;
		advStep = 1.0;

		// triggered at -1 for standard notes, 0 for Echo notes
		echoTrigger = -1;		// !!! applies to instrumental and envelope notes ONLY
		autoRepeat = false;
		if ((echoDelay > 0) && (echoMultiplier > 0)) {
			startEchoTrace(channel);
		}
	}
	/// <summary>
	/// The flags decide how much is taken. SAMPLES_ONLY takes the waveform only. FREQ_PROFILE_ONLY
	/// adds the sustain loop and base frequency. STD_ENVELOPE adds the envelope as per-sample
	/// rates, STD_ENVELOPE_ECHO adds echo, and any other flag also adds vibrato and tremolo. The
	/// sustain loop always runs from sustainStart to the end of samples.
	/// </summary>
	public void setInstrument(PlayInstrument inst, int overrideRange = 0) {
		if (inst.iFlags == PlayInstrument.Flags.SAMPLES_ONLY) {
			samples = inst.samples;
			// SAMPLES_ONLY keeps the current sustainStart and sampleFreq.
			sustainLength = samples.Length - sustainStart;
		}
		else if (inst.iFlags == PlayInstrument.Flags.FREQ_PROFILE_ONLY) {
			samples = inst.samples;
			sustainStart = inst.sustainStart;
			sustainLength = samples.Length - sustainStart;
			storedCycles = inst.storedCycles;
			sampleFreq = inst.freq;
		}
		else if (inst.iFlags == PlayInstrument.Flags.STD_ENVELOPE) {
			samples = inst.samples;
			sustainStart = inst.sustainStart;
			sustainLength = samples.Length - sustainStart;
			storedCycles = inst.storedCycles;
			sampleFreq = inst.freq;
			attackRate = inst.attackRate/44100.0 * SR_PREF_RATIO;
			decayRate = inst.decayRate/44100.0 * SR_PREF_RATIO;
			releaseRate = inst.releaseRate/44100.0 * SR_PREF_RATIO;
			sustainLevel = inst.sustainLevel;
			attackDur = getDurFromRate(attackRate);
			decayDur = getDurFromRate(decayRate) * (1.0 - sustainLevel);
			releaseDur = getDurFromRate(releaseRate) * sustainLevel;
		}
		else if (inst.iFlags == PlayInstrument.Flags.STD_ENVELOPE_ECHO) {
			samples = inst.samples;
			sustainStart = inst.sustainStart;
			sustainLength = samples.Length - sustainStart;
			storedCycles = inst.storedCycles;
			sampleFreq = inst.freq;
			attackRate = inst.attackRate/44100.0 * SR_PREF_RATIO;
			decayRate = inst.decayRate/44100.0 * SR_PREF_RATIO;
			releaseRate = inst.releaseRate/44100.0 * SR_PREF_RATIO;
			sustainLevel = inst.sustainLevel;
			attackDur = getDurFromRate(attackRate);
			decayDur = getDurFromRate(decayRate) * (1.0 - sustainLevel);
			releaseDur = getDurFromRate(releaseRate) * sustainLevel;

			echoMultiplier = inst.echoMultiplier;
			echoDelay = inst.echoDelay;
		}
		else {		// the rest of the above with the addition of the warble ratios!
			samples = inst.samples;
			sustainStart = inst.sustainStart;
			sustainLength = samples.Length - sustainStart;
			storedCycles = inst.storedCycles;
			sampleFreq = inst.freq;
			attackRate = inst.attackRate/44100.0 * SR_PREF_RATIO;
			decayRate = inst.decayRate/44100.0 * SR_PREF_RATIO;
			releaseRate = inst.releaseRate/44100.0 * SR_PREF_RATIO;
			sustainLevel = inst.sustainLevel;
			attackDur = getDurFromRate(attackRate);
			decayDur = getDurFromRate(decayRate) * (1.0 - sustainLevel);
			releaseDur = getDurFromRate(releaseRate) * sustainLevel;

			echoMultiplier = inst.echoMultiplier;
			echoDelay = inst.echoDelay;

			vibratoWF = (WarbleTypes)inst.vibratoWF;
			vibratoAmpFrac = inst.vibratoAmpFrac;
			// Here the rate divides, so inst.vibratoRate acts as seconds per cycle: 0.2 gives one
			// cycle every 0.2 s. The same holds for tremoloRate.
			vibratoAdvStep = SR_PREF_RATIO/44100.0/inst.vibratoRate;

			tremoloWF = (WarbleTypes)inst.tremoloWF;
			tremoloAmpFrac = inst.tremoloAmpFrac;
			tremoloAdvStep = SR_PREF_RATIO/44100.0/inst.tremoloRate;
		}

		if (overrideRange == 1) {		// set new range to the instrument and "chop" the old instrument out of the range coverage
			instruments.Insert(0, inst);
			for (int i=1; i<instruments.Count; i++) {	// the zero'th instrument is the new instrument - no reason to clobber it
				// Instruments whose range lies wholly inside the new one are removed. Partly
				// overlapping ones stay after it, and since the first match wins, the new
				// instrument takes precedence.
				if ((instruments[i].lowFreq >= inst.lowFreq) && (instruments[i].highFreq <= inst.highFreq)) {
					instruments.RemoveAt(i--);			// account for loop increment
				}
			}
		}
		else if (overrideRange == 2) {
			instruments.Clear();
			instruments.Add(inst);
		}
	}

	// LOCALIZED PLAY FUNCTION CONSTANTS
	public const int MAX_CHANNEL = 32;
	/// <summary>
	/// 2^(1/12) and 2^(2/12), a semitone and a whole tone.
	/// </summary>
	public const double HALF_TONE_MULT = 1.05946309;
	public const double FULL_TONE_MULT = 1.12246204;

	/// <summary>
	/// Indexed by octave number; 4 gives 1, and each step doubles.
	/// </summary>
	public static double[] octave_table = {
		0.0625,
		0.125,
		0.25,
		0.5,
		1,
		2,
		4,
		8,
		16,
		32,
		64
	};
	/// <summary>
	/// Indexes 0..13 match the letter positions add2Queues posts, including the flat-C and sharp-B
	/// ends.
	/// </summary>
	public static double[] frequency_table = {		// based on A4 = 440 Hz.
		246.941651,		// B
		261.625565,		// C
		277.182631,		// C#
		293.664768,		// D
		311.126984,		// D#
		329.627557,		// E
		349.228231,		// F
		369.994423,		// F#
		391.995436,		// G
		415.304698,		// G#
		440,			// A
		466.163762,		// A#
		493.883301,		// B
		523.251131		// C
	};
	public static double[] volume_table = new double[51];
	/// <summary>
	/// Maps each name to {opcode, number of colon-terminated arguments xlatYCode reads}.
	/// </summary>
	public static Dictionary<string, int[]> yCodeLookups = new Dictionary<string, int[]>{ {"STOPCHANNEL", new int[]{(int)Codes.OP_STOP_CHANNEL, 0} }, 
		{"STOPALLCHANNELS", new int[]{(int)Codes.OP_STOP_CHANNELS, 0} }, 
		{"TEMPOADD", new int[]{(int)Codes.OP_RELATIVE_TEMPO_ADJUST, 1} }, 
		{"VOLUMEADD", new int[]{(int)Codes.OP_RELATIVE_VOLUME_ADJUST, 1} }, 
		{"KEYCHANGE", new int[]{(int)Codes.OP_KEY_CHANGE_ADJUST, 1} }, 
		{"FREQCONST", new int[]{(int)Codes.OP_FREQ_CONST, 2} }, 
		{"FREQMULT", new int[]{(int)Codes.OP_FREQ_CHANGE_MULT, 3} }, 
		{"FREQADD", new int[]{(int)Codes.OP_FREQ_CHANGE_ADD, 3} }, 
		{"WLADD", new int[]{(int)Codes.OP_WL_CHANGE_ADD, 3} }, 
		{"ASTANDARD", new int[]{(int)Codes.OP_SET_A_STANDARD, 1} }, 
		{"PAN", new int[]{(int)Codes.OP_SET_PAN, 1} }, 
		{"PITCHBEND", new int[]{(int)Codes.OP_PITCH_BEND, 2} }, 
		{"VOLUMEFADE", new int[]{(int)Codes.OP_VOLUME_FADE, 4} }, 
		{"STARTMARKER", new int[]{(int)Codes.OP_SET_MARKER, 1} }, 
		{"GOTOMARKER", new int[]{(int)Codes.OP_GOTO_MARKER, 1} }, 
		{"REPEATMARKER", new int[]{(int)Codes.OP_REPEAT_MARKER, 2} },
		{"NOTERETRIG", new int[]{(int)Codes.OP_NOTE_RETRIGGER, 2} },
		{"NOTECUT", new int[]{(int)Codes.OP_NOTE_CUT, 1} },
		{"VIBRATO", new int[]{(int)Codes.OP_SET_VIBRATO, 3} },
		{"TREMOLO", new int[]{(int)Codes.OP_SET_TREMOLO, 3} },
		{"ARPEGGIO", new int[]{(int)Codes.OP_SET_ARPEGGIO, 3} },
		{"TIMESIG", new int[]{(int)Codes.OP_SET_TIME_SIG, 2} },
		{"KEYSIG", new int[]{(int)Codes.OP_SET_KEY_SIG, 2} },
		{"OCTAVERANGEABS", new int[]{(int)Codes.OP_SET_OCTAVE_RANGE_ABS, 2} },
		{"OCTAVERANGEREL", new int[]{(int)Codes.OP_SET_OCTAVE_RANGE_REL, 2} },
		{"ENVELOPE", new int[]{(int)Codes.OP_SET_ENVELOPE, 4} },
		{"INSTRUMENT", new int[]{(int)Codes.OP_SET_INSTRUMENT, 2} },
		{"FILTER", new int[]{(int)Codes.OP_SET_FILTER, 2} },		// placeholder since filtering not yet implemented
		{"RESET", new int[]{(int)Codes.OP_FULL_RESET, 0} },
		{"SAMPLE", new int[]{(int)Codes.OP_NAMED_SAMPLE, 2}}
	};		// mapping to OP_CODE value, num of parms allowed

	/// <summary>
	/// The last tempo set by any channel.
	/// </summary>
	public static double tempoPos = 137;
	public static double tempoBaseMultiplier = 1.0;

	/// <summary>
	/// Scratch per-channel lists, rebuilt by each add2Queues call.
	/// </summary>
	public static List<List<List<object>>> chanCodeQueues = new List<List<List<object>>>();

	/// <summary>
	/// Index is the channel number.
	/// </summary>
	public static List<Fx> fxEnv = new List<Fx>();
	public static int activeChannel = 0;

	public static List<List<object>> mainQueue = new List<List<object>>();

	// FOR BACKGROUND PROCESSING
	public static string repeatReqName = "";

	/// <summary>
	/// The play string parsed again when OP_SET_REPEAT_NAME runs.
	/// </summary>
	public static string repeatQueue = "";
	/// <summary>
	/// The shared read position that every get* helper reads and advances.
	/// </summary>
	public static int csr = 0;
	public static string qStr = "";

	// ADDITIONAL FIELD VARIABLES
	public List<PlayInstrument> instruments;
	public double[] samples;							// envelope's sampling array
	public int sustainStart;							// sustain upper bound - always beat-aligned
	public int sustainLength;							// sustain period - always beat-aligned
	public int storedCycles;							// length of samples in beats
	public double sampleFreq;							// frequency in Hz of the note when played at time-rate multiplier of 1
	public double samplePos;							// what sample in the envelope period are we at?
	public int channel;
	public int priority;							// 0 = lowest, any other number > 0
	public States eState;
	public bool markerPresent;						// true if there's a marker in the queue

	//
	// generally these are all set by the prepNextNote() function, with
	// the exception of the ones set below.
	//
	public int writeCursor;							// keeps track of how far through a buffer write something is
	/// <summary>
	/// Counts stereo frames.
	/// </summary>
	public int writeSizeLeft;						// how much space is left in the write buffer
	public int writeLimit;							// where write operations should terminate
	public int repeatIntraWriteLoc;					// sync loc for main jumps
	public int queuePos;							// queue pos for current note of envelopes, etc.
	public List<List<object>> queue;
	public List<List<object>> queueRep;

	public double coreFreq;						// core note frequency - required for frequency sweeps
	public double advStep;							// how large of tick to take to read wave forms at proper frequency
	public double tempoMultiplier;					// handles effects of tempo.
	public double targetFreq;						// distinction must be made for frequency and wavelength units.
	public FreqSteps freqStepType;					// which over the fields below are active?
	public double freqStep;
	public double freqRatchet;
	public double freqRatchetTimeout;
	public double freqStepTimeLeft;
	public double pitchBendPos;					// Used for portamento, smooth "in between" notes
	public double pitchBendMult;					// above is converted into a frequency multiplier
	public double pitchBendDiffPer;				// pitch bend difference PER SAMPLE!
	public double pitchBendTarget;
	public int samplesLeft;
	public double curDuration;
	public double tieDuration;						// time against duration that hasn't been executed yet (intersecting ties)
	public int curOctave;
	public int keyChange;
	/// <summary>
	/// Raised by each note, rest or percussion hit by its length in 64ths.
	/// </summary>
	public int tick64Count;						// used to calculate sixty fourths timing, given async variations possible with main queue
	public int tick64CountSize;					// 2 = 32nd note
	public bool waitBeatMarker;						// tells if we're waiting on a multi-loop cycle to hit the beat or other synced operation - not time related
	// volume
	public double lastSample;						// needed for pop elimination & LPF
	public double lastSample2;						// needed for LPF
	public double baseVolPos;							// user-defined base volume - the volume_table index
	public double baseVolMultiplier;					// folds in computation of master volume multiplier
	public double masterVolPos;						// master volume - the volume_table index
	public double masterVolMultiplier;
	public double masterVolPosDiffPer;				// volume difference PER SAMPLE!
	public double masterVolPosTarget;
	// pan
	public double panValue;
	public double lPanFrac;
	public double rPanFrac;
	// envelope
	public double envelopeMultiplier;
	public double attackRate;						// rate, not duration!
	public double attackDur;
	public double decayRate;						// AS ABOVE
	public double decayDur;

	public double releaseRate;						// AS ABOVE
	public double releaseDur;
	public double sustainLevel;					// fraction of 1.0
	public double attackTrigger;
	public double decayTrigger;
	public double releaseTrigger;

	// echo
	public double echoMultiplier;					// !!! applies to instrumental and envelope notes ONLY
	public double echoDelay;						// in seconds
	/// <summary>
	/// -1 on a normal channel; on an echo copy, the silent samples still to wait.
	/// </summary>
	public int    echoTrigger;						// !!! applies to instrumental and envelope notes ONLY
	public string repeatName;						// repeat code name that holds the op code queue
	public int    repChannel;						// !!! applies to repeat and intra-repeats.  Not postable/resettable via any command
	public string repMarkerName;					// marker operations
	public int repMarkerCount;
	public bool   autoRepeat;
	public int retriggerCount;
	public int retriggerTime;
	public int retriggerTimeout;
	public int noteCutTimeout;

	// warbles - handled almost exactly like the various envelopes - embedded directly in writeEnvelopeRegion()
	public WarbleTypes vibratoWF;
	public double vibratoAmpFrac;
	public double vibratoAdvStep;
	public double vibratoPos;
	public double vibratoFrac;
	public WarbleTypes tremoloWF;
	public double tremoloAmpFrac;
	public double tremoloAdvStep;
	public double tremoloPos;
	public double tremoloFrac;

	public int arpTime;
	public int arpTimeout;
	// used for arpeggios : lets an instrument carry a note and retune after a duration or immediately
	public double[] arpSteps;
	public int numArpSteps;
	public int arpFreqIdx;

	// static intermediate volumes - basically only used during a VOLUME operation - persistent until next VOLUME op
	public static double stagedVolumeLinear;
	/// <summary>
	/// Set by establishVolume and read by convertVolume.
	/// </summary>
	public static int stagedVolumePos;

	// Needed for static playQueue operation - internal only
	public static int timeSigNum = 4;				// current time signature
	public static int timeSigDenom = 4;
	public static int keySigCount = 0;
	public static int keySigMinor = 0;
	public static int relOctaveMin = 2;
	public static int relOctaveMax = 7;
	public static int absOctaveMin = 0;
	public static int absOctaveMax = 7;
	public static double aStandard = 440;				// frequency of aStandard
	/// <summary>
	/// Frequency factor applied by letteredNote and specFrequencyNote.
	/// </summary>
	public static double aStandardMult = 1;				// reflects ratio of A to A4 - use for frequency
																// basis adjustment
	public static double mixDistortionMod = 1;				// set to 1 normally - but engages if distort situation
															// experienced
}
}
