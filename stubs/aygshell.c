/* Stand-in for the phone's aygshell.dll (Windows Mobile shell library), built by gcc into
   libaygshell.so beside the programs. SndSetSound prints on stderr the sound type it was
   asked to set (0 on, 2 vibrate, 3 none) and returns S_OK. There is no ringer behind it. */
#include <stdio.h>

typedef struct {
    char szPathName[260];
    char szDisplayName[260];
    int sstType;
} SNDFILEINFO;

int SndSetSound(int seSoundEvent, const SNDFILEINFO *pSoundFileInfo, int fSuppressUI)
{
    fprintf(stderr, "aygshell: SndSetSound(%d, %d, %d)\n", seSoundEvent, pSoundFileInfo->sstType, fSuppressUI);
    return 0;
}
