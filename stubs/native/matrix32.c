/*
 * Stand-in for the MATRIX USB dongle API library (matrix32.dll) that MarineLib's
 * SafeNativeMethods imports. It is not the real library: it answers as a machine with no dongle
 * plugged in. The API starts and stops and reports its versions, Dongle_Count is 0, and every
 * dongle call fails (-1) leaving the caller's data untouched. It holds no key and no way to pass
 * a check. Built by MarineLib.csproj with gcc; MarineLib.dll.config maps matrix32.dll to
 * libmatrix32.so.
 */
#include <stdint.h>

#define NO_DONGLE (-1)

int16_t Init_MatrixAPI(void) { return 0; }

int16_t Release_MatrixAPI(void) { return 0; }

/* Major version in the high 16 bits, minor in the low 16 bits: 1.0 */
int32_t GetVersionAPI(void) { return 0x00010000; }

int32_t GetVersionDRV_USB(void) { return 0x00010000; }

int16_t Dongle_Count(int16_t portNr) { return 0; }

int32_t Dongle_ReadSerNr(int32_t userCode, int16_t dongleNr, int16_t portNr) { return NO_DONGLE; }

int16_t Dongle_EncryptData(int32_t userCode, uint32_t *data, int16_t dongleNr, int16_t portNr) { return NO_DONGLE; }

int16_t Dongle_DecryptData(int32_t userCode, uint32_t *data, int16_t dongleNr, int16_t portNr) { return NO_DONGLE; }

int16_t Dongle_ReadData(int32_t userCode, uint32_t *data, int16_t count, int16_t dongleNr, int16_t portNr) { return NO_DONGLE; }

int16_t Dongle_ReadDataEx(int32_t userCode, uint32_t *data, int16_t offset, int16_t count, int16_t dongleNr, int16_t portNr) { return NO_DONGLE; }

int16_t Dongle_WriteData(int32_t userCode, uint32_t *data, int16_t count, int16_t dongleNr, int16_t portNr) { return NO_DONGLE; }

int16_t Dongle_WriteDataEx(int32_t userCode, uint32_t *data, int16_t offset, int16_t count, int16_t dongleNr, int16_t portNr) { return NO_DONGLE; }
