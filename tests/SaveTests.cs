/*
 * Integration tests for saving through CDirectX. Each test writes 16-bit PCM WAV track files at
 * the temp paths the saves read, presets the output path in the fake API's shared property store,
 * and triggers one save. It then checks the single ready report, the output content and that the
 * track files were removed. WAV output is compared sample by sample, while MP3 and WMA output is
 * checked by the codec name ffprobe reports. The failure test checks the error reports instead and
 * that the tracks remain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NCommon;
using Xunit;

namespace NDirectX.Tests
{
    public class SaveTests : IDisposable
    {
        private CPlayerApi iApi = new CPlayerApi();
        private CDirectX iDirectX;
        /// <summary>
        /// These names embed the process id; the tests write tracks here and expect each successful
        /// save to remove them.
        /// </summary>
        private string iProgPath = Path.Combine(Path.GetTempPath(), "PridelioTmpprog" + Process.GetCurrentProcess().Id + ".wav");
        private string iStudPath = Path.Combine(Path.GetTempPath(), "PridelioTmpstud" + Process.GetCurrentProcess().Id + ".wav");
        private string iOutFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public SaveTests()
        {
            this.iDirectX = new CDirectX(this.iApi);
            Directory.CreateDirectory(this.iOutFolder);
        }

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so this also works after a save has
            // already removed the tracks.
            File.Delete(this.iProgPath);
            File.Delete(this.iStudPath);
        }

        /// <summary>
        /// Writes a track as the caller does: 16-bit PCM WAV with a 44-byte header.
        /// </summary>
        private static void WriteWav(string aPath, int aChannels, int aRate, params short[] aSamples)
        {
            // Header fields follow the PCM layout: RIFF size is 36 plus the data bytes, and the
            // byte rate is rate times channels times 2. For example, mono at 8000 Hz with 8000
            // samples gives 16000 data bytes, a RIFF size of 16036 and a byte rate of 16000.
            using (BinaryWriter writer = new BinaryWriter(File.Create(aPath)))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + aSamples.Length * 2);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)aChannels);
                writer.Write(aRate);
                writer.Write(aRate * aChannels * 2);
                writer.Write((short)(aChannels * 2));
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(aSamples.Length * 2);
                foreach (short sample in aSamples)
                {
                    writer.Write(sample);
                }
            }
        }

        private static short[] ReadSamples(string aPath)
        {
            byte[] bytes = File.ReadAllBytes(aPath);
            // Assumes the output's data starts right after a 44-byte header; an odd trailing byte
            // is dropped by integer division, so a 16044-byte file yields 8000 samples.
            return Enumerable.Range(0, (bytes.Length - 44) / 2).Select(i => BitConverter.ToInt16(bytes, 44 + i * 2)).ToArray();
        }

        private static short[] Tone(int aCount)
        {
            // A sine of amplitude 8000 repeats about every 63 samples and stays well inside the
            // 16-bit range.
            return Enumerable.Range(0, aCount).Select(i => (short)(Math.Sin(i / 10.0) * 8000)).ToArray();
        }

        /// <summary>
        /// Runs one save to a new output file with the given extension and checks that it succeeded
        /// and removed the track files.
        /// </summary>
        private string Save(Action aSave, string aExtension)
        {
            string output = Path.Combine(this.iOutFolder, "out" + aExtension);
            this.iApi.iProperties[TProperty.EOutputPath] = output;
            // Clearing first lets Single prove this save produced exactly one ready report.
            this.iApi.iReady.Clear();
            aSave();
            Assert.Equal(Tuple.Create(TError.ENoError, TEventCall.EEventSave), this.iApi.iReady.Single());
            Assert.False(File.Exists(this.iProgPath) || File.Exists(this.iStudPath));
            return output;
        }

        private static string Codec(string aPath)
        {
            // With one audio stream ffprobe prints only its codec name, such as mp3 or wmav2.
            return CPlayerApi.Run("ffprobe", "-v error -show_entries stream=codec_name -of default=nw=1:nk=1 \"" + aPath + "\"");
        }

        private void SaveTrack(string aTrackPath, Action aWav, Action aMp3, Action aWma)
        {
            // The track is rewritten before every save because each successful save deletes it.
            short[] tone = Tone(8000);
            WriteWav(aTrackPath, 1, 8000, tone);
            Assert.Equal(tone, ReadSamples(this.Save(aWav, ".wav")));
            WriteWav(aTrackPath, 1, 8000, tone);
            Assert.Equal("mp3", Codec(this.Save(aMp3, ".mp3")));
            WriteWav(aTrackPath, 1, 8000, tone);
            Assert.Equal("wmav2", Codec(this.Save(aWma, ".wma")));
        }

        [Fact]
        public void ProgramTrackIsSavedAsWavMp3AndWma()
        {
            this.SaveTrack(this.iProgPath, this.iDirectX.SaveAsWav, this.iDirectX.SaveAsMp3, this.iDirectX.SaveAsWma);
        }

        [Fact]
        public void StudentTrackIsSavedAsWavMp3AndWma()
        {
            this.SaveTrack(this.iStudPath, this.iDirectX.SaveStudentAsWav, this.iDirectX.SaveStudentAsMp3, this.iDirectX.SaveStudentAsWma);
        }

        [Fact]
        public void BothTracksAreMixedAsWavMp3AndWma()
        {
            // The mixed saves are expected to use this process-specific folder and remove it
            // afterwards.
            string tempFolder = Path.Combine(Path.GetTempPath(), "PridelioTmp" + Process.GetCurrentProcess().Id);
            this.iDirectX.SetProfile(2);
            foreach (Tuple<Action, string, string> save in new[] { Tuple.Create<Action, string, string>(this.iDirectX.BothAsMp3, ".mp3", "mp3"), Tuple.Create<Action, string, string>(this.iDirectX.BothAsWma, ".wma", "wmav2") })
            {
                WriteWav(this.iProgPath, 1, 8000, Tone(8000));
                // 16000 stereo samples are 8000 frames, the same length as the mono program track.
                WriteWav(this.iStudPath, 2, 8000, Tone(16000));
                Assert.Equal(save.Item3, Codec(this.Save(save.Item1, save.Item2)));
                Assert.False(Directory.Exists(tempFolder));
            }

            // A mono program track goes to both channels of the stereo student track, the sum is
            // clipped to 16 bits, and the longer track sets the length.
            WriteWav(this.iProgPath, 1, 8000, 30000, -30000, 100);
            WriteWav(this.iStudPath, 2, 8000, 10000, 1, -10000, -2, 5, 6, 7, 8);
            short[] mix = ReadSamples(this.Save(this.iDirectX.BothAsWav, ".wav"));
            // Frame by frame: 30000 plus 10000 clips to 32767, and 30000 plus 1 gives 30001. Next,
            // -30000 plus -10000 clips to -32768, and -30000 plus -2 gives -30002. Then 100 plus 5
            // and 6 gives 105 and 106. The program track has ended by the last frame, so 7 and 8
            // pass through unchanged.
            Assert.Equal(new short[] { 32767, 30001, -32768, -30002, 105, 106, 7, 8 }, mix);
        }

        [Fact]
        public void FailedSavesReportTheirErrorAndKeepTheTracks()
        {
            // No track files exist yet, so the save reports ENoAudio both through the error
            // callback, with the status stored as a long, and through the ready report.
            this.iApi.iProperties[TProperty.EOutputPath] = Path.Combine(this.iOutFolder, "out.mp3");
            this.iDirectX.SaveAsMp3();
            Assert.Equal(TEventCallback.EPlayerErrorCallback, this.iApi.iCallbacks.First());
            Assert.Equal((long)TError.ENoAudio, this.iApi.iProperties[TProperty.EErrorCbStatus]);
            Assert.Equal(Tuple.Create(TError.ENoAudio, TEventCall.EEventSave), this.iApi.iReady.Last());

            // A header with zero samples also counts as no audio.
            WriteWav(this.iProgPath, 1, 8000);
            this.iDirectX.SaveAsWav();
            Assert.Equal(TError.ENoAudio, this.iApi.iReady.Last().Item1);

            WriteWav(this.iProgPath, 1, 8000, Tone(100));
            // The 8000 Hz program track and the 16000 Hz student track cannot be mixed.
            WriteWav(this.iStudPath, 1, 16000, Tone(100));
            this.iDirectX.BothAsWav();
            Assert.Equal(TError.ESampleRateMismatch, this.iApi.iReady.Last().Item1);

            // Profile 9 is rejected; after all these failures both track files must still exist.
            this.iDirectX.SetProfile(9);
            this.iDirectX.SaveStudentAsWma();
            Assert.Equal(TError.EInvalidProfile, this.iApi.iReady.Last().Item1);
            Assert.True(File.Exists(this.iProgPath) && File.Exists(this.iStudPath));
        }
    }
}
