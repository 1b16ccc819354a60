/*
 * Turns the program and student tracks, 16-bit PCM WAV files in the temp folder whose names carry
 * the process id, into output files. A track can be copied, encoded to MP3 or WMA by running
 * ffmpeg, or mixed with the other track and written as WAV or encoded. OpenMixItem opens a track
 * at its samples and starts every one of these paths. The converters close its reader at once and
 * pass on only the file path, while MixTo reads both readers in step, frame by frame. Except for
 * ConvertTrackToWav, the destination is the EOutputPath property, fetched from the player API on
 * each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using NCommon;

namespace NDirectX
{
    /// <summary>
    /// Picks which track ConvertTrackToWav copies.
    /// </summary>
    public enum TTrackConvert
    {
        EProgramToWav,
        EStudentToWav
    }

    public partial class CDirectX
    {
        /// <summary>
        /// WMA bitrates by profile; profile 0 is the default.
        /// </summary>
        private static readonly int[] iWmaBitrates = { 128000, 64000, 96000, 160000 };
        /// <summary>
        /// Placed between the input and the output path on the ffmpeg command line that Encode
        /// builds.
        /// </summary>
        private const string iMp3Codec = "-c:a libmp3lame -f mp3";

        /// <summary>
        /// Opens one annotation through CreateVideoAnnotationHandler, on the thread of the GUI
        /// form when the caller is on another one.
        /// </summary>
        public TError CreateVideoAnnotation(CAnnotationPlay anno, uint props)
        {
            // Invoke blocks until the handler has run on the form's thread and hands back its
            // result. With no form set, the handler runs on the caller's thread.
            if (this.iGuiForm != null && this.iGuiForm.InvokeRequired)
            {
                return (TError)this.iGuiForm.Invoke(new CreateVideoAnnotationDelegate(this.CreateVideoAnnotationHandler), anno, props);
            }
            return (TError)this.CreateVideoAnnotationHandler(anno, props);
        }

        /// <summary>
        /// The milliseconds added to each video's period: FixVideoPeriodMs under
        /// HKEY_CURRENT_USER\Software\NDirectX, 0 when absent. It is read once.
        /// </summary>
        private int ReadVideoPeriodFixValue()
        {
            // The flag belongs to this CDirectX object, so a registry change after the first read
            // only takes effect in a new one; the tests check that 250 ms stays in force after the
            // value is changed to 900.
            if (!this.fixVideoPeriodRead)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\NDirectX"))
                {
                    if (key != null)
                    {
                        // The value must be a DWORD for the int cast; a value of another kind
                        // throws InvalidCastException. A key without the value gives the default
                        // 0.
                        this.fixVideoPeriodMs = (int)key.GetValue("FixVideoPeriodMs", 0);
                    }
                }
                // Set even when the key is absent, so the registry is not opened again.
                this.fixVideoPeriodRead = true;
            }
            return this.fixVideoPeriodMs;
        }

        /// <summary>
        /// A name in the temp folder with the process id, as the save methods build it.
        /// </summary>
        private static string GetTempName(string aName)
        {
            // For example, with process id 4242 "PridelioTmpprog" becomes
            // "<temp>/PridelioTmpprog4242"; OpenMixItem then appends ".wav".
            return Path.Combine(Path.GetTempPath(), aName + Convert.ToString(Process.GetCurrentProcess().Id));
        }

        /// <summary>
        /// Opens a track's WAV file at the start of its samples. A file that is missing or holds
        /// no samples gives ENoAudio and no item.
        /// </summary>
        private TError OpenMixItem(TAnnotationType aTrack, out MixItem aItem, out int aSampleRate)
        {
            MixItem item = new MixItem();
            int dataBytes = 0;
            aItem = null;
            aSampleRate = 0;
            item.TrackType = aTrack;
            item.strWav = GetTempName(aTrack == TAnnotationType.EProgramTrack ? "PridelioTmpprog" : "PridelioTmpstud") + ".wav";
            if (!File.Exists(item.strWav))
            {
                return TError.ENoAudio;
            }
            // The reader stays open in the item, and the caller must close brWav; on success the
            // stream is left positioned at the first sample.
            item.fsWav = new FileStream(item.strWav, FileMode.Open, FileAccess.Read);
            item.brWav = new BinaryReader(item.fsWav);
            // Skips the 12-byte RIFF header ("RIFF", total size, "WAVE") without checking it.
            item.fsWav.Seek(12, SeekOrigin.Begin);
            // Walks the chunks while a whole 8-byte header (4-byte id and 4-byte size) remains.
            while (item.fsWav.Position + 8 <= item.fsWav.Length)
            {
                string chunk = Encoding.ASCII.GetString(item.brWav.ReadBytes(4));
                int size = item.brWav.ReadInt32();
                if (chunk == "data")
                {
                    item.iStart = (int)item.fsWav.Position;
                    dataBytes = size;
                    break;
                }
                if (chunk == "fmt ")
                {
                    // Skips the format tag, then reads the channel count and the sample rate.
                    // These 8 bytes are taken off size so the seek below skips only the rest: a
                    // 16-byte PCM fmt chunk leaves 8 bytes to skip.
                    item.brWav.ReadInt16();
                    item.iChannels = item.brWav.ReadInt16();
                    aSampleRate = item.brWav.ReadInt32();
                    size -= 8;
                }
                // RIFF chunks are padded to an even length, so an odd size skips one more byte: a
                // 13-byte chunk moves 14 bytes.
                item.fsWav.Seek(size + (size & 1), SeekOrigin.Current);
            }
            // dataBytes stays 0 when no data chunk is found, and iChannels stays 0 when the data
            // chunk comes before fmt; either case gives ENoAudio.
            if (dataBytes <= 0 || item.iChannels <= 0)
            {
                item.brWav.Close();
                return TError.ENoAudio;
            }
            // Counts frames, assuming 2 bytes per sample: 176400 data bytes in 2 channels give
            // 44100 frames. Bits per sample is never read.
            item.iDuration = dataBytes / (2 * item.iChannels);
            // The window covers the whole file; MixTo reads a track only inside it.
            item.iStartSample = 0;
            item.iEndSample = item.iDuration;
            aItem = item;
            return TError.ENoError;
        }

        private TError ConvertTrackToWav(string aOutPath, TTrackConvert aTrack)
        {
            MixItem item;
            int sampleRate;
            TError err = this.OpenMixItem(aTrack == TTrackConvert.EProgramToWav ? TAnnotationType.EProgramTrack : TAnnotationType.EStudentTrack, out item, out sampleRate);
            if (TError.ENoError == err)
            {
                // Only the track's presence and samples are checked. The reader is closed and the
                // file is copied byte for byte, overwriting aOutPath.
                item.brWav.Close();
                File.Copy(item.strWav, aOutPath, true);
            }
            return err;
        }

        /// <summary>
        /// These four wrappers only pick a track and the codec options. A WMA profile outside the
        /// table gives null options, but EncodeTrack opens the track first, so a missing track
        /// reports ENoAudio before EInvalidProfile.
        /// </summary>
        private TError ConvertProgramTrackToMp3()
        {
            return this.EncodeTrack(TAnnotationType.EProgramTrack, iMp3Codec);
        }

        private TError ConvertStudentTrackToMp3()
        {
            return this.EncodeTrack(TAnnotationType.EStudentTrack, iMp3Codec);
        }

        private TError ConvertProgramTrackToWma(int aProfile)
        {
            return this.EncodeTrack(TAnnotationType.EProgramTrack, GetWmaCodec(aProfile));
        }

        private TError ConvertStudentTrackToWma(int aProfile)
        {
            return this.EncodeTrack(TAnnotationType.EStudentTrack, GetWmaCodec(aProfile));
        }

        /// <summary>
        /// The ffmpeg options for a WMA profile, or null for a profile outside the table.
        /// </summary>
        private static string GetWmaCodec(int aProfile)
        {
            // Four entries allow profiles 0 to 3; profile 2 gives "-c:a wmav2 -b:a 96000 -f asf".
            if (aProfile < 0 || aProfile >= iWmaBitrates.Length)
            {
                return null;
            }
            return "-c:a wmav2 -b:a " + iWmaBitrates[aProfile] + " -f asf";
        }

        private TError EncodeTrack(TAnnotationType aTrack, string aCodec)
        {
            MixItem item;
            int sampleRate;
            TError err = this.OpenMixItem(aTrack, out item, out sampleRate);
            if (TError.ENoError == err)
            {
                // Only the path goes on to ffmpeg, so the reader is closed here.
                item.brWav.Close();
                err = this.Encode(item.strWav, aCodec);
            }
            return err;
        }

        /// <summary>
        /// Encodes a WAV file to EOutputPath with Debian's ffmpeg.
        /// </summary>
        private TError Encode(string aWav, string aCodec)
        {
            if (aCodec == null)
            {
                return TError.EInvalidProfile;
            }
            string outPath = this.iPlayerApi.GetProperty<string>(TProperty.EOutputPath);
            // For example: ffmpeg -y -v error -i "in.wav" -c:a libmp3lame -f mp3 "out". -y
            // overwrites an existing output and -v error keeps ffmpeg quiet except for errors.
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-y -v error -i \"" + aWav + "\" " + aCodec + " \"" + outPath + "\"");
            info.UseShellExecute = false;
            // If ffmpeg can't be started, Process.Start throws, and the exception leaves this
            // method.
            using (Process process = Process.Start(info))
            {
                // Waits with no time limit; any nonzero exit code becomes EEncodeFailed.
                process.WaitForExit();
                return process.ExitCode == 0 ? TError.ENoError : TError.EEncodeFailed;
            }
        }

        private TError MixTogether()
        {
            return this.MixTo(this.iPlayerApi.GetProperty<string>(TProperty.EOutputPath));
        }

        private TError MixTogetherMp3()
        {
            return this.MixAndEncode(iMp3Codec);
        }

        private TError MixTogetherWma(int aProfile)
        {
            return this.MixAndEncode(GetWmaCodec(aProfile));
        }

        /// <summary>
        /// Mixes into the temp folder that the save methods clean up, then encodes the mix.
        /// </summary>
        private TError MixAndEncode(string aCodec)
        {
            // For example "<temp>/PridelioTmp4242"; CreateDirectory does nothing when the folder
            // exists, and File.Create in MixTo overwrites an old mix.wav.
            string folder = GetTempName("PridelioTmp");
            Directory.CreateDirectory(folder);
            string mixPath = Path.Combine(folder, "mix.wav");
            TError err = this.MixTo(mixPath);
            if (TError.ENoError == err)
            {
                err = this.Encode(mixPath, aCodec);
            }
            return err;
        }

        /// <summary>
        /// Adds the program and student tracks sample by sample, clipped to 16 bits, and writes
        /// the sum as 16-bit PCM WAV with the larger channel count (a mono track goes to every
        /// channel) and the longer length. Both tracks must have the same sample rate.
        /// </summary>
        private TError MixTo(string aOutPath)
        {
            // OpenMixItem leaves a slot null on failure, which the closing loop at the end relies
            // on.
            MixItem[] items = new MixItem[2];
            int[] sampleRates = new int[2];
            TError err = this.OpenMixItem(TAnnotationType.EProgramTrack, out items[0], out sampleRates[0]);
            if (TError.ENoError == err)
            {
                // The student track is opened only when the program track opened.
                err = this.OpenMixItem(TAnnotationType.EStudentTrack, out items[1], out sampleRates[1]);
            }
            if (TError.ENoError == err && sampleRates[0] != sampleRates[1])
            {
                err = TError.ESampleRateMismatch;
            }
            if (TError.ENoError == err)
            {
                // A mono program of 44100 frames and a stereo student of 66150 frames give 2
                // channels, 66150 frames and 264600 data bytes.
                int channels = Math.Max(items[0].iChannels, items[1].iChannels);
                int frames = Math.Max(items[0].iEndSample, items[1].iEndSample);
                int dataBytes = frames * channels * 2;
                using (BinaryWriter bwOut = new BinaryWriter(File.Create(aOutPath)))
                {
                    bwOut.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // 36 is "WAVE" (4), the fmt chunk header and body (8 + 16) and the data header
                    // (8).
                    bwOut.Write(36 + dataBytes);
                    bwOut.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    // The 16-byte PCM fmt body: format 1, channels, rate, byte rate (44100 × 2 × 2
                    // = 176400), block align and 16 bits.
                    bwOut.Write(16);
                    bwOut.Write((short)1);
                    bwOut.Write((short)channels);
                    bwOut.Write(sampleRates[0]);
                    bwOut.Write(sampleRates[0] * channels * 2);
                    bwOut.Write((short)(channels * 2));
                    bwOut.Write((short)16);
                    bwOut.Write(Encoding.ASCII.GetBytes("data"));
                    bwOut.Write(dataBytes);
                    short[] frame = new short[channels];
                    int[] sum = new int[channels];
                    for (int i = 0; i < frames; i++)
                    {
                        // Each frame starts from silence, so a track that has ended adds nothing
                        // to it.
                        Array.Clear(sum, 0, channels);
                        foreach (MixItem item in items)
                        {
                            // Since every window runs from 0 to the track's length, the reads stay
                            // sequential and each reader moves forward one frame per loop.
                            if (i >= item.iStartSample && i < item.iEndSample)
                            {
                                for (int c = 0; c < item.iChannels; c++)
                                {
                                    // frame is shared by both items; only its first iChannels
                                    // slots are filled for this item.
                                    frame[c] = item.brWav.ReadInt16();
                                }
                                for (int c = 0; c < channels; c++)
                                {
                                    // A mono item has iChannels - 1 = 0, so each output channel
                                    // takes frame[0]; a stereo item maps channel to channel.
                                    sum[c] += frame[Math.Min(c, item.iChannels - 1)];
                                }
                            }
                        }
                        for (int c = 0; c < channels; c++)
                        {
                            // Clips to 16 bits: 30000 + 10000 = 40000 becomes 32767. Two 16-bit
                            // addends can't overflow the int sum.
                            bwOut.Write((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sum[c])));
                        }
                    }
                }
            }
            // Runs on success and on every error path after the opens; the output file is already
            // closed by its using block.
            foreach (MixItem item in items)
            {
                if (item != null)
                {
                    item.brWav.Close();
                }
            }
            return err;
        }
    }
}
