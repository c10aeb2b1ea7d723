/*
 * Stand-in for the board's native AIOAIO.DLL, which needs a data-acquisition board that is not
 * here. It simulates one board, index 0, for the imports of src/AIOAIO.cs: 8 DAC outputs wired
 * to 8 ADC inputs, two ADC sequencers with sample buffers, one IRQ, a 256-byte register space
 * and DMA of ADC counts. stubs/AIOAIO.targets builds it with gcc into AIOAIO.DLL beside the
 * binaries. Return codes are Windows error numbers.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_NOT_READY 21
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define WAIT_TIMEOUT 258
#define ERROR_OPERATION_ABORTED 995
#define ERROR_DEVICE_NOT_CONNECTED 1167

#define CHANNELS 8
#define ALL 0xFFFFFFFFu /* ciAll, and Range.NoChange */
#define BUFFER 65536
#define BIPOLAR10 2

#define CHECK_BOARD if (iBoard != 0) return ERROR_DEVICE_NOT_CONNECTED
#define SEQUENCER CHECK_BOARD; if (ADC > 1) return ERROR_INVALID_PARAMETER; \
    struct sequencer *seq = &board.adc[ADC]
#define IRQ CHECK_BOARD; if (irq != 0) return ERROR_INVALID_PARAMETER

static const char NAME[] = "Simulated board";
static const uint64_t SERIAL = 100001;

/* The six named ranges in the order the Range enum lists them: Code0..Code5 index this. */
static const struct { uint32_t code; double lo, hi; } RANGES[] =
{
    { 0x30313055u, 0, 10 }, { 0x35303055u, 0, 5 }, { 0x3031E142u, -10, 10 },
    { 0x3530E142u, -5, 5 }, { 0xBD32E142u, -2.5, 2.5 }, { 0x30323449u, 4, 20 },
};

struct sequencer
{
    uint32_t range[CHANNELS], count, chunking, chunk, streaming, head, held;
    uint16_t stamp;
    double hz;
    void *callback[3];
    double volts[BUFFER];
    uint16_t status[BUFFER], stamps[BUFFER];
};

static struct
{
    double dac[CHANNELS];
    uint32_t dacRange[CHANNELS];
    int32_t differential, irq, abort, dma;
    uint8_t registers[256];
    struct sequencer adc[2];
} board;

static void power_on(void) __attribute__((constructor));
static void power_on(void)
{
    memset(&board, 0, sizeof board);
    for (int i = 0; i < CHANNELS; i++)
        board.dacRange[i] = board.adc[0].range[i] = board.adc[1].range[i] = BIPOLAR10;
    board.adc[0].count = board.adc[1].count = CHANNELS;
}

uint64_t BRD_GetHighestBoardIndex(void)
{
    return 0;
}

static uint32_t get_name(uint64_t iBoard, uint32_t bufLen, void *pNameBuf, uint32_t *pNameLen, int wide)
{
    CHECK_BOARD;
    *pNameLen = sizeof NAME - 1;
    if (bufLen < sizeof NAME)
        return ERROR_INSUFFICIENT_BUFFER;
    for (uint32_t i = 0; i < sizeof NAME; i++)
    {
        if (wide)
            ((uint16_t *)pNameBuf)[i] = (uint8_t)NAME[i];
        else
            ((char *)pNameBuf)[i] = NAME[i];
    }
    return ERROR_SUCCESS;
}

uint32_t BRD_GetNameW(uint64_t iBoard, uint32_t bufLen, uint16_t *pNameBuf, uint32_t *pNameLen)
{
    return get_name(iBoard, bufLen, pNameBuf, pNameLen, 1);
}

uint32_t BRD_GetNameA(uint64_t iBoard, uint32_t bufLen, char *pNameBuf, uint32_t *pNameLen)
{
    return get_name(iBoard, bufLen, pNameBuf, pNameLen, 0);
}

uint32_t BRD_GetSerialNumber(uint64_t iBoard, uint64_t *serialNumber)
{
    CHECK_BOARD;
    *serialNumber = SERIAL;
    return ERROR_SUCCESS;
}

uint32_t BRD_Reset(uint64_t iBoard)
{
    CHECK_BOARD;
    power_on();
    return ERROR_SUCCESS;
}

/* Sets channel ch (ALL: every channel) of ranges to a range code; NoChange leaves it. */
static uint32_t set_range(uint32_t *ranges, uint32_t ch, uint32_t code)
{
    int index = code < 6 ? (int)code : -1;
    for (int i = 0; i < 6; i++)
        if (RANGES[i].code == code)
            index = i;
    if ((ch != ALL && ch >= CHANNELS) || (code != ALL && index < 0))
        return ERROR_INVALID_PARAMETER;
    for (uint32_t i = 0; i < CHANNELS && code != ALL; i++)
        if (ch == ALL || ch == i)
            ranges[i] = index;
    return ERROR_SUCCESS;
}

static uint32_t set_ranges(uint32_t *ranges, uint32_t rangeCt, const uint32_t *codes)
{
    if (rangeCt > CHANNELS)
        return ERROR_INVALID_PARAMETER;
    for (uint32_t i = 0; i < rangeCt; i++)
        if (set_range(ranges, i, codes[i]))
            return ERROR_INVALID_PARAMETER;
    return ERROR_SUCCESS;
}

static double clip(double v, uint32_t range)
{
    return v < RANGES[range].lo ? RANGES[range].lo : v > RANGES[range].hi ? RANGES[range].hi : v;
}

static uint16_t to_counts(double v, uint32_t range)
{
    return (uint16_t)((v - RANGES[range].lo) / (RANGES[range].hi - RANGES[range].lo) * 65535 + 0.5);
}

uint32_t DAC_SetRange1(uint64_t iBoard, uint32_t ch, uint32_t range)
{
    CHECK_BOARD;
    return set_range(board.dacRange, ch, range);
}

uint32_t DAC_SetRangeAll(uint64_t iBoard, int32_t rangeCt, const uint32_t *pRangeCodes)
{
    CHECK_BOARD;
    return set_ranges(board.dacRange, (uint32_t)rangeCt, pRangeCodes);
}

/* Outputs v volts, or v counts across the range, on channel ch (ALL: every channel). */
static uint32_t output(uint32_t ch, double v, int counts)
{
    if (ch != ALL && ch >= CHANNELS)
        return ERROR_INVALID_PARAMETER;
    for (uint32_t i = 0; i < CHANNELS; i++)
    {
        uint32_t r = board.dacRange[i];
        if (ch == ALL || ch == i)
            board.dac[i] = counts ? RANGES[r].lo + v * (RANGES[r].hi - RANGES[r].lo) / 65535 : clip(v, r);
    }
    return ERROR_SUCCESS;
}

uint32_t DAC_OutputCounts(uint64_t iBoard, uint32_t ch, uint64_t raw)
{
    CHECK_BOARD;
    if (raw == UINT64_MAX)
        return ERROR_SUCCESS;
    return raw > 65535 ? ERROR_INVALID_PARAMETER : output(ch, raw, 1);
}

uint32_t DAC_OutputV(uint64_t iBoard, uint32_t ch, double V)
{
    CHECK_BOARD;
    return output(ch, V, 0);
}

/* ADC input ch reads DAC output ch, or DAC ch minus DAC ch+4 for a differential input 0..3. */
static double reading(struct sequencer *seq, uint32_t ch)
{
    double v = board.dac[ch];
    if (board.differential && ch < 4)
        v -= board.dac[ch + 4];
    return clip(v, seq->range[ch]);
}

uint32_t ADC_SetRange1(uint64_t iBoard, uint32_t ADC, uint32_t channel, uint32_t range)
{
    SEQUENCER;
    return set_range(seq->range, channel, range);
}

uint32_t ADC_SetRangeAll(uint64_t iBoard, uint32_t ADC, uint32_t rangeCt, const uint32_t *ranges)
{
    SEQUENCER;
    return set_ranges(seq->range, rangeCt, ranges);
}

uint32_t ADC_SetDifferential(uint64_t iBoard, int32_t bDifferential)
{
    CHECK_BOARD;
    board.differential = bDifferential != 0;
    return ERROR_SUCCESS;
}

uint32_t ADC_SetRate(uint64_t iBoard, uint32_t ADC, double Hz)
{
    SEQUENCER;
    if (!(Hz > 0))
        return ERROR_INVALID_PARAMETER;
    seq->hz = Hz;
    return ERROR_SUCCESS;
}

uint32_t ADC_GetRate(uint64_t iBoard, uint32_t ADC, double *Hz)
{
    SEQUENCER;
    *Hz = seq->hz;
    return ERROR_SUCCESS;
}

uint32_t ADC_SetChannelCount(uint64_t iBoard, uint32_t ADC, uint32_t numChannels)
{
    SEQUENCER;
    if (numChannels < 1 || numChannels > CHANNELS)
        return ERROR_INVALID_PARAMETER;
    seq->count = numChannels;
    return ERROR_SUCCESS;
}

uint32_t ADC_GetImmediateV(uint64_t iBoard, uint32_t ADC, double *V, uint32_t ch, uint32_t range)
{
    SEQUENCER;
    if (ch >= CHANNELS || set_range(seq->range, ch, range))
        return ERROR_INVALID_PARAMETER;
    *V = reading(seq, ch);
    return ERROR_SUCCESS;
}

uint32_t ADC_GetImmediateScanV(uint64_t iBoard, double *V, uint32_t range)
{
    CHECK_BOARD;
    struct sequencer *seq = &board.adc[0];
    if (set_range(seq->range, ALL, range))
        return ERROR_INVALID_PARAMETER;
    for (uint32_t i = 0; i < seq->count; i++)
        V[i] = reading(seq, i);
    return ERROR_SUCCESS;
}

uint32_t ADC_ConfigureAcquire(uint64_t iBoard, uint32_t ADC, uint32_t chunkingType, uint32_t chunk)
{
    SEQUENCER;
    seq->chunking = chunkingType;
    seq->chunk = chunk;
    return ERROR_SUCCESS;
}

/* Appends sampleCt samples: sample i reads channel i % count, stamped by a running counter. */
static uint32_t acquire(struct sequencer *seq, uint32_t sampleCt)
{
    if (sampleCt > BUFFER - seq->held)
        return ERROR_INVALID_PARAMETER;
    for (uint32_t i = 0; i < sampleCt; i++, seq->held++)
    {
        uint32_t at = (seq->head + seq->held) % BUFFER;
        seq->volts[at] = reading(seq, i % seq->count);
        seq->status[at] = i % seq->count;
        seq->stamps[at] = seq->stamp++;
    }
    return ERROR_SUCCESS;
}

uint32_t ADC_AcquireBlock(uint64_t iBoard, uint32_t ADC, int32_t sampleCt)
{
    SEQUENCER;
    uint32_t rc = acquire(seq, (uint32_t)sampleCt);
    if (rc == ERROR_SUCCESS)
        __atomic_store_n(&board.irq, 1, __ATOMIC_SEQ_CST);
    return rc;
}

uint32_t ADC_AcquireStream(uint64_t iBoard, uint32_t ADC)
{
    SEQUENCER;
    seq->streaming = 1;
    return ERROR_SUCCESS;
}

uint32_t ADC_SetCallback(uint64_t iBoard, uint32_t ADC, uint32_t callbackType, void *callback)
{
    SEQUENCER;
    if (callbackType > 2)
        return ERROR_INVALID_PARAMETER;
    seq->callback[callbackType] = callback;
    return ERROR_SUCCESS;
}

/* Takes up to DataCt samples, oldest first, as volts or (volts null) as counts. */
static void take(struct sequencer *seq, uint32_t DataCt, uint32_t *pGotDataCt, double *volts,
    uint16_t *counts, uint16_t *Status, uint16_t *Timestamps)
{
    *pGotDataCt = DataCt < seq->held ? DataCt : seq->held;
    for (uint32_t i = 0; i < *pGotDataCt; i++, seq->head = (seq->head + 1) % BUFFER, seq->held--)
    {
        uint32_t at = seq->head;
        if (volts)
            volts[i] = seq->volts[at];
        else
            counts[i] = to_counts(seq->volts[at], seq->range[seq->status[at]]);
        Status[i] = seq->status[at];
        Timestamps[i] = seq->stamps[at];
    }
}

uint32_t ADC_GetDataV(uint64_t iBoard, uint32_t ADC, uint32_t DataCt, uint32_t *pGotDataCt,
    double *Data, uint16_t *Status, uint16_t *Timestamps)
{
    SEQUENCER;
    take(seq, DataCt, pGotDataCt, Data, NULL, Status, Timestamps);
    return ERROR_SUCCESS;
}

uint32_t ADC_GetDataRaw(uint64_t iBoard, uint32_t ADC, uint32_t DataCt, uint32_t *pGotDataCt,
    uint16_t *Data, uint16_t *Status, uint16_t *Timestamps)
{
    SEQUENCER;
    take(seq, DataCt, pGotDataCt, NULL, Data, Status, Timestamps);
    return ERROR_SUCCESS;
}

uint32_t ADC_PollData(uint64_t iBoard, uint32_t ADC)
{
    SEQUENCER;
    if (seq->streaming)
        acquire(seq, seq->chunking == 0 ? seq->count : seq->chunk);
    return seq->held;
}

uint32_t ADC_ClearData(uint64_t iBoard, uint32_t ADC)
{
    SEQUENCER;
    seq->held = 0;
    seq->streaming = 0;
    return ERROR_SUCCESS;
}

uint32_t PIO_PollForIRQ(uint64_t iBoard, uint32_t irq)
{
    IRQ;
    return __atomic_exchange_n(&board.irq, 0, __ATOMIC_SEQ_CST) ? ERROR_SUCCESS : WAIT_TIMEOUT;
}

uint32_t PIO_WaitForIRQ(uint64_t iBoard, uint32_t irq)
{
    IRQ;
    for (;; usleep(1000))
    {
        if (__atomic_exchange_n(&board.irq, 0, __ATOMIC_SEQ_CST))
            return ERROR_SUCCESS;
        if (__atomic_exchange_n(&board.abort, 0, __ATOMIC_SEQ_CST))
            return ERROR_OPERATION_ABORTED;
    }
}

uint32_t PIO_AbortIRQWait(uint64_t iBoard, uint32_t irq)
{
    IRQ;
    __atomic_store_n(&board.abort, 1, __ATOMIC_SEQ_CST);
    return ERROR_SUCCESS;
}

uint32_t PIO_GetDeviceHandle(uint64_t iBoard, void **hDevice)
{
    CHECK_BOARD;
    *hDevice = &board;
    return ERROR_SUCCESS;
}

/* Copies bytes between data and the register space at offset (little-endian, as is the host). */
static uint32_t move(uint64_t iBoard, uint32_t offset, uint64_t bytes, void *data, int out)
{
    CHECK_BOARD;
    if (offset + bytes > sizeof board.registers)
        return ERROR_INVALID_PARAMETER;
    if (out)
        memcpy(board.registers + offset, data, bytes);
    else
        memcpy(data, board.registers + offset, bytes);
    return ERROR_SUCCESS;
}

uint8_t PIO_In8(uint64_t iBoard, uint32_t offset)
{
    uint8_t v = 0;
    move(iBoard, offset, 1, &v, 0);
    return v;
}

uint16_t PIO_In16(uint64_t iBoard, uint32_t offset)
{
    uint16_t v = 0;
    move(iBoard, offset, 2, &v, 0);
    return v;
}

uint32_t PIO_In32(uint64_t iBoard, uint32_t offset)
{
    uint32_t v = 0;
    move(iBoard, offset, 4, &v, 0);
    return v;
}

uint32_t PIO_Out8(uint64_t iBoard, uint32_t offset, uint8_t data)
{
    return move(iBoard, offset, 1, &data, 1);
}

uint32_t PIO_Out16(uint64_t iBoard, uint32_t offset, uint16_t data)
{
    return move(iBoard, offset, 2, &data, 1);
}

uint32_t PIO_Out32(uint64_t iBoard, uint32_t offset, uint32_t data)
{
    return move(iBoard, offset, 4, &data, 1);
}

uint32_t PIO_INS8(uint64_t iBoard, uint32_t offset, uint32_t dataCt, uint8_t *data)
{
    return move(iBoard, offset, dataCt, data, 0);
}

uint32_t PIO_INS16(uint64_t iBoard, uint32_t offset, uint32_t dataCt, uint16_t *data)
{
    return move(iBoard, offset, (uint64_t)dataCt * 2, data, 0);
}

uint32_t PIO_INS32(uint64_t iBoard, uint32_t offset, uint32_t dataCt, uint32_t *data)
{
    return move(iBoard, offset, (uint64_t)dataCt * 4, data, 0);
}

uint32_t PIO_OUTS8(uint64_t iBoard, uint32_t Offset, uint32_t DataCt, uint8_t *Data)
{
    return move(iBoard, Offset, DataCt, Data, 1);
}

uint32_t PIO_OUTS16(uint64_t iBoard, uint32_t Offset, uint32_t DataCt, uint16_t *Data)
{
    return move(iBoard, Offset, (uint64_t)DataCt * 2, Data, 1);
}

uint32_t PIO_OUTS32(uint64_t iBoard, uint32_t Offset, uint32_t DataCt, uint32_t *Data)
{
    return move(iBoard, Offset, (uint64_t)DataCt * 4, Data, 1);
}

/* Control byte 0x11 starts DMA and 0x10 stops it; nothing is written back. */
uint32_t PIO_DMAPiongControl(uint64_t iBoard, const uint8_t *pControlReply, uint32_t ControlSize, void *ReplySize)
{
    CHECK_BOARD;
    if (ControlSize < 1 || (pControlReply[0] | 1) != 0x11)
        return ERROR_INVALID_PARAMETER;
    board.dma = pControlReply[0] & 1;
    return ERROR_SUCCESS;
}

/* While DMA runs, fills DataSize bytes with the 16-bit counts of sequencer First's channels. */
uint32_t PIO_DMAPiongIn(uint64_t iBoard, uint8_t *pData, uint32_t DataSize, void *pOverlap)
{
    CHECK_BOARD;
    if (!board.dma)
        return ERROR_NOT_READY;
    struct sequencer *seq = &board.adc[0];
    for (uint32_t i = 0; i < DataSize; i++)
    {
        uint32_t ch = i / 2 % seq->count;
        uint16_t counts = to_counts(reading(seq, ch), seq->range[ch]);
        pData[i] = i % 2 ? counts >> 8 : counts & 0xFF;
    }
    return ERROR_SUCCESS;
}
