/* Stand-in for Windows' shell32.dll under Mono: the one export that Program.Main calls.
   Linux has no taskbar application ids, so there is nothing to set; it reports S_OK. */
int SetCurrentProcessExplicitAppUserModelID(const void *appId)
{
    (void)appId;
    return 0;
}
