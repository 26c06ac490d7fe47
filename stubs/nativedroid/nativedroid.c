/* Stand-in for the native library libnativedroid.so: whisper() gives the string from which the app
   derives its credential key. The string is not in this file: the build passes NATIVEDROID_SECRET,
   made at random when the library is first built (nativedroid.targets), so stored credentials
   decrypt only with the library of the same build output. */

const char *whisper(void)
{
    return NATIVEDROID_SECRET;
}
