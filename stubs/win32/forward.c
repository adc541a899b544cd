/* hid.dll.so, setupapi.dll.so, winmm.dll.so and avrt.dll.so: empty stand-ins that depend on
 * kernel32.dll.so (see win32.c), where their functions and the one simulated pad live. */
