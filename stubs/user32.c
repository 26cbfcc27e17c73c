/* Stand-in for the Windows user32 window API: only SetWindowPos, as MainForm.OnLoad calls
 * it to bring the window to the front. It does nothing and reports success. */
int SetWindowPos(void *hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int uFlags)
{
    return 1;
}
