/*
 * Stand-in for Windows' user32.dll under Mono, which has none: only HideCaret, which GuidaForm
 * calls. Mono's own text box draws no native caret to hide, so it just reports success.
 * Built beside PrepStep.exe as libuser32.so, the name Mono probes for user32.dll.
 */
int HideCaret(void *hWnd)
{
    (void)hWnd;
    return 1;
}
