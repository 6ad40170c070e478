/* Stand-in for the Windows winmm.dll timer-resolution calls (timeBeginPeriod, timeEndPeriod).
   Linux timers need no request, so the stand-in only keeps the requests balanced as Windows
   does: an end without a matching begin is refused. */
#include <stdint.h>

static int requests[1001];

uint32_t timeBeginPeriod(uint32_t period) {
  if (period < 1 || period > 1000) return 97; /* TIMERR_NOCANDO */
  requests[period]++;
  return 0;
}

uint32_t timeEndPeriod(uint32_t period) {
  if (period < 1 || period > 1000 || !requests[period]) return 97;
  requests[period]--;
  return 0;
}
