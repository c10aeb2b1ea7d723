/*
 * Runs xUnit checks against board 0 of the AIOAIO wrapper, covering names, DAC outputs read back
 * through the ADC, block and stream acquisition, IRQ polling and waiting, register access and DMA
 * transfers. Each test sets up its own channel voltages and configuration and then asserts on
 * return codes and data, so no test depends on another's order. Most checks treat ERROR_SUCCESS as
 * the pass code and compare other return values to literal numbers.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace AIOAIONet.Tests
{
    /// <summary>
    /// One class, since the stand-in AIOAIO.DLL is one board shared by every test; each test
    /// starts from the board's power-on state.
    /// </summary>
    public class AIOAIOTests
    {
        /// <summary>
        /// Compared against the return codes of out-of-range channel calls in
        /// ChannelEightIsInvalid.
        /// </summary>
        const UInt32 ERROR_INVALID_PARAMETER = 87;
        const AIOAIO.Sequencer First = AIOAIO.Sequencer.First;

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public AIOAIOTests()
        {
            AIOAIO.BRD_Reset(0);
        }

        #region board
        [Fact]
        public void BoardZeroHasNameAndSerialNumber()
        {
            string name;
            UInt64 serialNumber;
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.BRD_GetName(0, out name));
            Assert.Equal("Simulated board", name);
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.BRD_GetSerialNumber(0, out serialNumber));
            Assert.Equal(100001UL, serialNumber);
        }

        [Fact]
        public void MissingBoardGivesErrorName()
        {
            string name;
            // Board 1 does not exist here, so the call fails, yet the out name still holds a
            // message string rather than null.
            Assert.Equal(1167u, AIOAIO.BRD_GetName(1, out name));
            Assert.Equal("error during BRD_GetName", name);
        }
        #endregion

        #region analog outputs and immediate inputs
        [Fact]
        public void ImmediateReadsFollowDacOutputs()
        {
            double v;
            AIOAIO.DAC_OutputV(0, 1, 2.5);
            AIOAIO.DAC_OutputV(0, 6, -4);
            AIOAIO.ADC_GetImmediateV(0, First, out v, 1);
            Assert.Equal(2.5, v, 6);
            AIOAIO.ADC_GetImmediateV(0, First, out v, 6);
            Assert.Equal(-4, v, 6);

            // ciAll writes every DAC channel at once, so channel 6 changes from -4 to 3.
            AIOAIO.DAC_OutputV(0, AIOAIO.ciAll, 3);
            AIOAIO.ADC_GetImmediateV(0, First, out v, 6);
            Assert.Equal(3, v, 6);
        }

        [Fact]
        public void ScanWrapperReadsEveryChannel()
        {
            for (UInt32 ch = 0; ch < 8; ch++)
            {
                // Gives each channel a distinct value from -3.5 up to 3.5, so a channel read from
                // the wrong slot would fail.
                AIOAIO.DAC_OutputV(0, ch, ch - 3.5);
            }
            double[] scan = new double[8];
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.ADC_GetImmediateScanV(0, scan));
            for (int ch = 0; ch < 8; ch++)
            {
                Assert.Equal(ch - 3.5, scan[ch], 6);
            }
        }

        [Fact]
        public void RangesClipAndScaleCounts()
        {
            double v;
            AIOAIO.DAC_OutputV(0, 0, 7);
            // 7 V is outside Unipolar5, so the reading is clipped to the top of the range, 5 V.
            AIOAIO.ADC_GetImmediateV(0, First, out v, 0, AIOAIO.Range.Unipolar5);
            Assert.Equal(5, v, 6);

            // Full-scale 65535 counts reads back as 10 V on the default range.
            AIOAIO.DAC_OutputCounts(0, 2, 65535);
            AIOAIO.ADC_GetImmediateV(0, First, out v, 2);
            Assert.Equal(10, v, 6);
        }

        [Fact]
        public void DifferentialReadsDifference()
        {
            double v;
            AIOAIO.DAC_OutputV(0, 0, 3);
            AIOAIO.DAC_OutputV(0, 4, 1);
            // In differential mode channel 0 reads channel 0 minus channel 4: 3 - 1 = 2.
            AIOAIO.ADC_SetDifferential(0, true);
            AIOAIO.ADC_GetImmediateV(0, First, out v, 0);
            Assert.Equal(2, v, 6);
            AIOAIO.ADC_SetDifferential(0, false);
            AIOAIO.ADC_GetImmediateV(0, First, out v, 0);
            Assert.Equal(3, v, 6);
        }

        [Fact]
        public void ChannelEightIsInvalid()
        {
            double v;
            // Valid channels are 0 to 7, for both the DAC and the ADC.
            Assert.Equal(ERROR_INVALID_PARAMETER, AIOAIO.DAC_OutputV(0, 8, 1));
            Assert.Equal(ERROR_INVALID_PARAMETER, AIOAIO.ADC_GetImmediateV(0, First, out v, 8));
        }
        #endregion

        #region acquisition and interrupt
        [Fact]
        public void BlockIsReadAsVoltsAndCounts()
        {
            AIOAIO.DAC_OutputV(0, 0, 5);
            AIOAIO.DAC_OutputV(0, 1, -5);
            AIOAIO.ADC_SetChannelCount(0, First, 2);
            // Nothing is queued until an acquisition runs, so the poll returns 0.
            Assert.Equal(0u, AIOAIO.ADC_PollData(0, First));
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.ADC_AcquireBlock(0, First, 6));
            Assert.Equal(6u, AIOAIO.ADC_PollData(0, First));

            UInt32 got;
            double[] volts = new double[3];
            UInt16[] counts = new UInt16[3], status = new UInt16[3], stamps = new UInt16[3];
            AIOAIO.ADC_GetDataV(0, First, 3, out got, volts, status, stamps);
            Assert.Equal(3u, got);
            // With two channels, samples alternate between channel 0 (5 V) and channel 1 (-5 V),
            // and status matches that channel number. The stamps run 0, 1, 2 in acquisition order.
            Assert.Equal(new[] { 5.0, -5.0, 5.0 }, volts);
            Assert.Equal(new UInt16[] { 0, 1, 0 }, status);
            Assert.Equal(new UInt16[] { 0, 1, 2 }, stamps);

            AIOAIO.ADC_GetDataRaw(0, First, 3, out got, counts, status, stamps);
            // The raw read continues from sample 3, which is channel 1. Here -5 V gives 16384
            // counts and 5 V gives 49151, which fits 0 to 65535 counts spanning -10 to 10 V.
            Assert.Equal(new UInt16[] { 16384, 49151, 16384 }, counts);
            Assert.Equal(new UInt16[] { 1, 0, 1 }, status);
            Assert.Equal(new UInt16[] { 3, 4, 5 }, stamps);
            // Both reads together consumed all 6 samples.
            Assert.Equal(0u, AIOAIO.ADC_PollData(0, First));

            AIOAIO.ADC_AcquireBlock(0, First, 4);
            // ClearData discards the 4 new samples without their being read.
            AIOAIO.ADC_ClearData(0, First);
            Assert.Equal(0u, AIOAIO.ADC_PollData(0, First));
        }

        [Fact]
        public void StreamingAddsAChunkPerPoll()
        {
            AIOAIO.ADC_ConfigureAcquire(0, First, AIOAIO.ChunkingType.Size, 5);
            AIOAIO.ADC_AcquireStream(0, First);
            // Each poll of a running stream adds one chunk of the configured size: 5 after the
            // first poll, then 10.
            Assert.Equal(5u, AIOAIO.ADC_PollData(0, First));
            Assert.Equal(10u, AIOAIO.ADC_PollData(0, First));
            AIOAIO.ADC_ClearData(0, First);
            Assert.Equal(0u, AIOAIO.ADC_PollData(0, First));
        }

        [Fact]
        public void RateRoundTrips()
        {
            double hz = 0;
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.ADC_SetRate(0, First, 1000));
            AIOAIO.ADC_GetRate(0, First, ref hz);
            Assert.Equal(1000, hz);
        }

        [Fact]
        public void BlockRaisesIrq()
        {
            // A fresh board has no pending IRQ and returns 258. The block acquisition raises one
            // IRQ, and one poll consumes it.
            Assert.Equal(258u, AIOAIO.PIO_PollForIRQ(0));
            AIOAIO.ADC_AcquireBlock(0, First, 1);
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.PIO_PollForIRQ(0));
            Assert.Equal(258u, AIOAIO.PIO_PollForIRQ(0));
        }

        [Fact]
        public void AbortEndsWaitForIrq()
        {
            UInt32 rc = 0;
            // The thread is a background thread, so a wait that never ends cannot keep the test
            // process alive.
            Thread wait = new Thread(() => rc = AIOAIO.PIO_WaitForIRQ(0)) { IsBackground = true };
            wait.Start();
            // The join times out after 50 ms, which shows the thread is blocked in the wait before
            // the abort is sent.
            Assert.False(wait.Join(50));
            AIOAIO.PIO_AbortIRQWait(0);
            Assert.True(wait.Join(5000));
            Assert.Equal(995u, rc);
        }
        #endregion

        #region registers, DMA and device handle
        [Fact]
        public void RegistersRoundTrip()
        {
            AIOAIO.PIO_Out8(0, AIOAIO.DIOControlRegisterOffset, 0x80);
            AIOAIO.PIO_Out8(0, AIOAIO.DIODataRegisterOffset, 0x5A);
            Assert.Equal(0x80, AIOAIO.PIO_In8(0, AIOAIO.DIOControlRegisterOffset));
            Assert.Equal(0x5A, AIOAIO.PIO_In8(0, AIOAIO.DIODataRegisterOffset));

            AIOAIO.PIO_Out16(0, 0x10, 0xBEEF);
            Assert.Equal(0xBEEF, AIOAIO.PIO_In16(0, 0x10));
            AIOAIO.PIO_Out32(0, 0x20, 0xDEADBEEF);
            Assert.Equal(0xDEADBEEF, AIOAIO.PIO_In32(0, 0x20));

            UInt32[] data = { 1, 2, 3 }, read = new UInt32[3];
            AIOAIO.PIO_OUTS32(0, 0x80, 3, data);
            AIOAIO.PIO_INS32(0, 0x80, 3, read);
            Assert.Equal(data, read);
        }

        [Fact]
        public void DmaDeliversCountsWhileRunning()
        {
            AIOAIO.DAC_OutputV(0, 0, 5);
            AIOAIO.DAC_OutputV(0, 1, -5);
            AIOAIO.ADC_SetChannelCount(0, First, 2);
            // Little-endian 16-bit counts: 0xBFFF = 49151 for channel 0 at 5 V, 0x4000 = 16384 for
            // channel 1 at -5 V, then channel 0 again.
            byte[] expected = { 0xFF, 0xBF, 0x00, 0x40, 0xFF, 0xBF }, data = new byte[6];
            IntPtr buf = Marshal.AllocHGlobal(6);
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.ADC_DMAStart(0));
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.PIO_DMAPiongIn(0, buf, 6, IntPtr.Zero));
            Marshal.Copy(buf, data, 0, 6);
            Assert.Equal(expected, data);
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.ADC_DMAStop(0));
            // After ADC_DMAStop the same transfer no longer succeeds and returns 21.
            Assert.Equal(21u, AIOAIO.PIO_DMAPiongIn(0, buf, 6, IntPtr.Zero));
            // The unmanaged buffer is freed only when every assertion before it passes.
            Marshal.FreeHGlobal(buf);
        }

        [Fact]
        public void DeviceHandleIsGiven()
        {
            IntPtr handle;
            Assert.Equal(AIOAIO.ERROR_SUCCESS, AIOAIO.PIO_GetDeviceHandle(0, out handle));
            Assert.NotEqual(IntPtr.Zero, handle);
        }
        #endregion
    }
}
