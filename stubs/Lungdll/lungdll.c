/*
 * Stand-in for the device's native Lungdll.dll (see ASLConnector/LungDLL.cs).
 * Exports only the entry points the program calls on a job's path: the PneumoThorax
 * commands (CommandHandler/PneumoHandler.cs -> LungDLL.PneumoThorax.InflateRight/InflateLeft).
 * Each one reports what it did on stderr and returns a plain success value.
 * Built by Lungdll.targets with gcc -shared -fPIC into the program's output as Lungdll.dll.
 */
#include <stdio.h>

#if defined(_WIN32)
#define LUNGDLL_EXPORT __declspec(dllexport)
#else
#define LUNGDLL_EXPORT __attribute__((visibility("default")))
#endif

/* C#: [DllImport("Lungdll.dll", EntryPoint = "LungDLLDecompressRight", Cdecl)] short InflateRight(short Task_Id) */
LUNGDLL_EXPORT short LungDLLDecompressRight(short task_id)
{
    fprintf(stderr, "Lungdll: LungDLLDecompressRight(task %d)\n", (int)task_id);
    fflush(stderr);
    return 1;
}

/* C#: [DllImport("Lungdll.dll", EntryPoint = "LungDLLDecompressLeft", Cdecl)] short InflateLeft(short Task_Id) */
LUNGDLL_EXPORT short LungDLLDecompressLeft(short task_id)
{
    fprintf(stderr, "Lungdll: LungDLLDecompressLeft(task %d)\n", (int)task_id);
    fflush(stderr);
    return 1;
}
