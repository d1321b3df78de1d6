/*
 * Builds a playable instrument from a flat float sequence or from explicit flags, parameter values
 * and samples. In the sequence form, seq[0] holds the flag bits and seq[1] the sample count,
 * followed by one parameter value for each set flag bit and then the samples. The byte-array
 * constructor turns the bytes into floats and passes them to the float-array form of
 * initPlayInstrument, which splits the sequence and calls the flags-based overload. That overload
 * walks the flags in bit order, taking the next parameter value for each set bit and writing a
 * default for each clear one.
 */
using System;
using SharpDX.Win32;

namespace LanreLio {
    /// <summary>
    /// An instrument for plugging into a synthesis method.  Stores single-note samples (perhaps multiple cycles).
    /// Also stores parameters for playing back.
    /// </summary>
    public class PlayInstrument {
        /// <summary>
        /// Every instrument comes with info for synthesis, info for note frequencies, and a set of samples.
        /// Because of this, we need to store flags telling us which parameters were used to calculate
        /// various notes.
        /// </summary>
        public enum Flags {
            SUSTAIN_START   = ( 1 << 0 ),
            STORED_CYCLES   = ( 1 << 1 ),
            FREQ            = ( 1 << 2 ),
            LOW_FREQ        = ( 1 << 3 ),
            HIGH_FREQ       = ( 1 << 4 ),
            AR              = ( 1 << 5 ),
            DR              = ( 1 << 6 ),
            RR              = ( 1 << 7 ),
            SL              = ( 1 << 8 ),
            ECHO_MULT       = ( 1 << 9 ),
            ECHO_DELAY      = ( 1 << 10 ),
            VIBRATO_WF      = ( 1 << 11 ),
            VIBRATO_AMP     = ( 1 << 12 ),
            VIBRATO_RATE    = ( 1 << 13 ),
            TREMOLO_WF      = ( 1 << 14 ),
            TREMOLO_AMP     = ( 1 << 15 ),
            TREMOLO_RATE    = ( 1 << 16 ),

            SAMPLES_ONLY    = 0,
            FREQ_PROFILE_ONLY = ( SUSTAIN_START | STORED_CYCLES | FREQ | LOW_FREQ | HIGH_FREQ ),
            STD_ENVELOPE    = ( FREQ_PROFILE_ONLY | AR | DR | RR | SL ),
            /// <summary>
            /// Unlike STD_ENVELOPE this omits SL, so sustainLevel falls back to its default of 1.
            /// </summary>
            STD_ENVELOPE_ECHO = ( FREQ_PROFILE_ONLY | AR | DR | RR | ECHO_MULT | ECHO_DELAY ),
            /// <summary>
            /// Sets bits 0 through 16, which are exactly the seventeen single-parameter flags
            /// above.
            /// </summary>
            EVERYTHING      = ( 1 << 17 ) - 1
        }

        public PlayInstrument.Flags iFlags;
        public double[] samples;
        public int sustainStart;
        public int storedCycles;
        public double freq;
        public double lowFreq;
        public double highFreq;
        public double attackRate;
        public double decayRate;
        public double releaseRate;
        public double sustainLevel;
        public double echoMultiplier;
        public double echoDelay;
        public int vibratoWF;
        public double vibratoAmpFrac;
        public double vibratoRate;
        public int tremoloWF;
        public double tremoloAmpFrac;
        public double tremoloRate;

        public PlayInstrument( byte[] seq ) {
            // Integer division drops any one to three trailing bytes that do not fill a whole
            // float.
            int seqLen = seq.Length / 4;
            float[] fBytes = new float[seqLen];
            int j = 0;
			for( int i = 0; i < seqLen; i++ )
			{
				// BitConverter reads each float in the machine's own byte order, four bytes
				// starting at offset j.
				fBytes [ i ] = BitConverter.ToSingle( seq, j );
				j += 4;
			}
            initPlayInstrument( fBytes );
        }

        public PlayInstrument( float[] seq ) {
            initPlayInstrument( seq );
        }

        public PlayInstrument( PlayInstrument.Flags instFlags, double [] instInfo, double [] instSamples ) {
            initPlayInstrument( instFlags, instInfo, instSamples );
        }

        public PlayInstrument( PlayInstrument src ) {
            // Every field except samples is a value type, so later changes to those fields on the
            // copy leave src unchanged.
            iFlags = src.iFlags;
            samples = src.samples;  // notice that we're copying pointer, not the contents of src.samples.
            sustainStart = src.sustainStart;
            storedCycles = src.storedCycles;
            freq = src.freq;
            lowFreq = src.lowFreq;
            highFreq = src.highFreq;
            attackRate = src.attackRate;
            decayRate = src.decayRate;
            releaseRate = src.releaseRate;
            sustainLevel = src.sustainLevel;
            echoMultiplier = src.echoMultiplier;
            echoDelay = src.echoDelay;
            vibratoWF = src.vibratoWF;
            vibratoAmpFrac = src.vibratoAmpFrac;
            vibratoRate = src.vibratoRate;
            tremoloWF = src.tremoloWF;
            tremoloAmpFrac = src.tremoloAmpFrac;
            tremoloRate = src.tremoloRate;
        }

        public void initPlayInstrument( float [] seq ) {

            // first flags, sustainStart, and storedCycles
            int uFlags = (int)seq[0];
            // Both counts are truncated from floats. If seq holds fewer than 2 + numInfo +
            // numSamples entries, the copy loops below throw IndexOutOfRangeException.
            int numSamples = (int)seq[1];
            int numInfo = 0;
            int bitMask = 1;
            // Every set bit among all 32 reserves one slot, named flag or not, so the samples
            // always start at 2 + numInfo. For example, flags FREQ|AR (4|32 = 36) give numInfo =
            // 2: seq[2] is freq, seq[3] is attackRate, and the samples start at seq[4].
            for( int i = 0; i < 32; i++ ) {
                if( ( uFlags & bitMask ) != 0 ) {
                    numInfo++;
                }
                bitMask <<= 1;
            }
            double [] instInfo = new double[numInfo];

            for( int i = 0; i < numInfo; i++ ) {
                instInfo[i] = seq[2 + i];
            }

            double[] instSamples = new double[numSamples];

            for( int i = 0; i < numSamples; i++ ) {
                instSamples[i] = seq[2 + numInfo + i];
            }

            initPlayInstrument( (PlayInstrument.Flags)uFlags, instInfo, instSamples );
        }

        public void initPlayInstrument( PlayInstrument.Flags instFlags, double [] instInfo, double [] instSamples ) {
            // The caller's array is stored by reference, not copied.
            samples = instSamples;
            iFlags = instFlags;
            // The cursor moves only when a flag is set, so the if-blocks must stay in the same
            // order as the flag bits for each value to land in the right field. instInfo needs at
            // least one entry per set flag, or the reads throw IndexOutOfRangeException.
            int curInfoIndex = 0;
            if( ( instFlags & PlayInstrument.Flags.SUSTAIN_START ) != 0 ) {
                sustainStart = (int)instInfo[curInfoIndex++];
            }
            else {
                sustainStart = 0;
            }
            if( ( instFlags & PlayInstrument.Flags.STORED_CYCLES ) != 0 ) {
                storedCycles = (int)instInfo[curInfoIndex++];
            }
            else {
                storedCycles = 1;
            }
			if ((instFlags & PlayInstrument.Flags.FREQ) != 0) {
				freq = instInfo [curInfoIndex++];
			} else {
				// The default is the frequency of middle C in Hz.
				freq = 261.625565;
			}
			if ((instFlags & PlayInstrument.Flags.LOW_FREQ) != 0) {
				lowFreq = instInfo [curInfoIndex++];
			} else {
				// With the default freq, the default band spans about 249.17 to 274.71 Hz, 5%
				// either way.
				lowFreq = freq / 1.05;
			}
			if ((instFlags & PlayInstrument.Flags.HIGH_FREQ) != 0) {
				highFreq = instInfo [curInfoIndex++];
			} else {
				// The default is computed from freq, which is already set, whether it came from
				// the data or the default.
				highFreq = freq * 1.05;
			}
			if ((instFlags & PlayInstrument.Flags.AR) != 0) {
				attackRate = instInfo [curInfoIndex++];
			} else {
				attackRate = 1102.5;
			}
			if ((instFlags & PlayInstrument.Flags.DR) != 0) {
				decayRate = instInfo [curInfoIndex++];
			} else {
				decayRate = 0;
			}
			if ((instFlags & PlayInstrument.Flags.RR) != 0) {
				releaseRate = instInfo [curInfoIndex++];
			} else {
				releaseRate = 220.5;
			}
			if ((instFlags & PlayInstrument.Flags.SL) != 0) {
				sustainLevel = instInfo [curInfoIndex++];
			} else {
				sustainLevel = 1;
			}
			if ((instFlags & PlayInstrument.Flags.ECHO_MULT) != 0) {
				echoMultiplier = instInfo [curInfoIndex++];
			} else {
				echoMultiplier = 0.0d;
			}
			if ((instFlags & PlayInstrument.Flags.ECHO_DELAY) != 0) {
				echoDelay = instInfo [curInfoIndex++];
			} else {
				echoDelay = 0.0d;
			}
			if ((instFlags & PlayInstrument.Flags.VIBRATO_WF) != 0) {
				vibratoWF = (int)instInfo [curInfoIndex++];
			} else {
				// -1 is the waveform value used when no vibrato waveform is supplied.
				vibratoWF = -1;
			}
			if ((instFlags & PlayInstrument.Flags.VIBRATO_AMP) != 0) {
				vibratoAmpFrac = instInfo [curInfoIndex++];
			} else {
				vibratoAmpFrac = 0;
			}
			if ((instFlags & PlayInstrument.Flags.VIBRATO_RATE) != 0) {
				// The value passes through an int cast before being stored as a double, so 5.7
				// becomes 5.0.
				vibratoRate = (int)instInfo [curInfoIndex++];
			} else {
				vibratoRate = 0;
			}
			if ((instFlags & PlayInstrument.Flags.TREMOLO_WF) != 0) {
				tremoloWF = (int)instInfo [curInfoIndex++];
			} else {
				tremoloWF = -1;
			}
			if ((instFlags & PlayInstrument.Flags.TREMOLO_AMP) != 0) {
				tremoloAmpFrac = instInfo [curInfoIndex++];
			} else {
				// Without TREMOLO_AMP the fraction defaults to 1, whereas vibrato's fraction
				// defaults to 0.
				tremoloAmpFrac = 1;
			}
			if ((instFlags & PlayInstrument.Flags.TREMOLO_RATE) != 0) {
				// Truncated like vibratoRate, and it defaults to 1 when the flag is clear.
				tremoloRate = (int)instInfo [curInfoIndex++];
			} else {
				tremoloRate = 1;
			}
		}
	}
}
