/* Stand-in for the native DPIPlugin.dylib that WindowResizer calls: the scale factor of the main
   window's monitor, from the setting DPI_SCALE_FACTOR (1 by default). */
#include <stdlib.h>

float GetMainWindowScaleFactor(void)
{
    const char *value = getenv("DPI_SCALE_FACTOR");
    float factor = value ? (float)atof(value) : 1.0f;
    return factor > 0 ? factor : 1.0f;
}
