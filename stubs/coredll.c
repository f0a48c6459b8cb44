/* Stand-in for the phone's coredll.dll (Windows CE core library), built by gcc into
   libcoredll.so beside the programs. Each function prints on stderr what it was asked
   and returns what the device returns on success. There is no device behind it. */
#include <stdio.h>
#include <string.h>

typedef struct {
    unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    unsigned char ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
    unsigned int BatteryLifeTime, BatteryFullLifeTime;
    unsigned char Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
    unsigned int BackupBatteryLifeTime, BackupBatteryFullLifeTime;
    unsigned int BatteryVoltage, BatteryCurrent, BatteryAverageCurrent, BatteryAverageInterval;
    unsigned int BatterymAHourConsumed, BatteryTemperature, BackupBatteryVoltage;
    unsigned char BatteryChemistry;
} SYSTEM_POWER_STATUS_EX2;

#define S(p) ((p) ? (p) : "(null)")

int ShowWindow(void *hWnd, int nCmdShow)
{
    fprintf(stderr, "coredll: ShowWindow(%p, %d)\n", hWnd, nCmdShow);
    return 1;
}

void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    fprintf(stderr, "coredll: FindWindow(%s, %s)\n", S(lpClassName), S(lpWindowName));
    return 0;
}

void *SendMessage(void *hWnd, int Msg, int wParam, int lParam)
{
    fprintf(stderr, "coredll: SendMessage(%p, %d, %d, %d)\n", hWnd, Msg, wParam, lParam);
    return 0;
}

int SetSystemPowerState(const char *psState, unsigned int StateFlags, unsigned int Options)
{
    fprintf(stderr, "coredll: SetSystemPowerState(%s, 0x%08x, 0x%08x)\n", S(psState), StateFlags, Options);
    return 0; /* ERROR_SUCCESS */
}

void AudioUpdateFromRegistry(void)
{
    fprintf(stderr, "coredll: AudioUpdateFromRegistry()\n");
}

unsigned int GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 *pStatus, unsigned int dwLen, int fUpdate)
{
    fprintf(stderr, "coredll: GetSystemPowerStatusEx2(%u, %d)\n", dwLen, fUpdate);
    memset(pStatus, 0, dwLen);
    pStatus->ACLineStatus = 1;
    pStatus->BatteryLifePercent = 100;
    pStatus->BatteryVoltage = 4000;
    pStatus->BatteryTemperature = 25;
    return dwLen;
}

int CeRunAppAtTime(const char *pwszAppName, SYSTEMTIME *lpTime)
{
    fprintf(stderr, "coredll: CeRunAppAtTime(%s, %04d-%02d-%02d %02d:%02d:%02d)\n", S(pwszAppName),
            lpTime->wYear, lpTime->wMonth, lpTime->wDay, lpTime->wHour, lpTime->wMinute, lpTime->wSecond);
    return 1;
}

int PlaySound(const char *pszSound, void *hmod, int fdwSound)
{
    fprintf(stderr, "coredll: PlaySound(%s, 0x%x)\n", S(pszSound), fdwSound);
    return 1;
}

void *GetModuleHandle(const char *lpModuleName)
{
    fprintf(stderr, "coredll: GetModuleHandle(%s)\n", S(lpModuleName));
    return (void *)1;
}

void *LoadIcon(void *hInst, const char *IconName)
{
    fprintf(stderr, "coredll: LoadIcon(%p, %s)\n", hInst, S(IconName));
    return (void *)1;
}
