/* Stand-in for the Windows keyboard state (user32.dll's GetAsyncKeyState) that the add-ons' Keys
 * read. The host and the tests press and release keys through SetKeyDown. */
static short state[256];

short GetAsyncKeyState(int vk) { return (vk >= 0 && vk < 256) ? state[vk] : 0; }

void SetKeyDown(int vk, int down) { if (vk >= 0 && vk < 256) state[vk] = down ? (short)0x8000 : 0; }
