# Sets up the Windows host stand-ins for the shell that starts the programs: . stubs/env.sh
# Puts the stand-in commands on PATH and the native ones on LD_LIBRARY_PATH, maps kernel32 for the
# programs that the flasher extracts and starts (in ~/.mono/config), and gives this user a copy of
# the stand-in devices and board that the driver installers and the board may change.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")" && pwd)
export PATH="$stubs/bin:$HOME/.dotnet/tools:$PATH"
export LD_LIBRARY_PATH="$stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
state="${XDG_STATE_HOME:-$HOME/.local/state}/win-stubs"
mkdir -p "$state" "$HOME/.mono"
[ -f "$state/devices.txt" ] || cp "$stubs/devices.txt" "$state/"
[ -f "$state/board.txt" ] || cp "$stubs/board.txt" "$state/"
export WIN_STUB_DEVICES="$state/devices.txt" WIN_STUB_BOARD="$state/board.txt"
map="<dllmap dll=\"kernel32.dll\" target=\"$stubs/libkernel32.so\" os=\"!windows\" />"
if [ ! -f "$HOME/.mono/config" ]; then
  printf '<configuration>\n  %s\n</configuration>\n' "$map" > "$HOME/.mono/config"
elif ! grep -qF "$map" "$HOME/.mono/config"; then
  sed -i "s|</configuration>|  $map\n</configuration>|" "$HOME/.mono/config"
fi
