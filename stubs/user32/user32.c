/* Stand-in for Windows' User32.dll (FindWindow, PostMessage) and the CL program's window, so that
   XMPPHelper can run off Windows. The open windows are the classes listed, comma-separated, in the
   environment variable USER32_WINDOWS; PostMessage only prints what it was asked to post. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int FindWindow(const char *lpClassName, const char *lpWindowName)
{
  const char *windows = getenv("USER32_WINDOWS");
  size_t length = strlen(lpClassName);
  int hWnd = 1;
  while (windows != NULL && *windows != '\0')
  {
    if (strncmp(windows, lpClassName, length) == 0 && (windows[length] == ',' || windows[length] == '\0'))
    {
      return hWnd;
    }
    windows = strchr(windows, ',');
    windows = windows != NULL ? windows + 1 : NULL;
    hWnd++;
  }
  return 0;
}

int PostMessage(int hWnd, int Msg, int wParam, int lParam)
{
  printf("PostMessage(hWnd=%d, Msg=%d, wParam=%d, lParam=%d)\n", hWnd, Msg, wParam, lParam);
  fflush(stdout);
  return 1;
}
