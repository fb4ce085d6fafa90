/* Stand-in for the device controls IEV957M1.dll and IEQRM1.dll (Windows COM DLLs), built once for each as
   lib<NAME>.so. DllRegisterServer answers S_OK, or E_ACCESSDENIED when STUB_REGISTER_FAIL holds NAME. */
#include <stdlib.h>
#include <string.h>

int DllRegisterServer(void) {
    const char *fail = getenv("STUB_REGISTER_FAIL");
    return fail && strcmp(fail, NAME) == 0 ? (int)0x80070005 : 0;
}
