# Sourced by test.sh and the start scripts. As root, installs what this machine lacks (Mono, Xvfb,
# openbox and, for the tests, xdotool, through apt-get), then sets up what the code needs under Mono on Linux: backslash paths
# (MONO_IOMAP), the Windows zone id "Eastern Standard Time" as a file in the zone folder, and an
# Xvfb display when DISPLAY is unset or answers not, with a window manager (openbox) so that windows get activated.
need=()
command -v mono >/dev/null 2>&1 || need+=(mono-devel)
command -v Xvfb >/dev/null 2>&1 || need+=(xvfb)
command -v openbox >/dev/null 2>&1 || need+=(openbox)
command -v xdotool >/dev/null 2>&1 || need+=(xdotool)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

zone="/usr/share/zoneinfo/Eastern Standard Time"
[ -e "$zone" ] || ln -s America/New_York "$zone"

export MONO_IOMAP=all

# A DISPLAY that doesn't answer, or a socket or lock left by an Xvfb that has ended, is no display.
if [ -z "${DISPLAY:-}" ] || ! xdotool getdisplaygeometry >/dev/null 2>&1; then
  export DISPLAY=:87
  if ! xdotool getdisplaygeometry >/dev/null 2>&1; then
    rm -f /tmp/.X87-lock /tmp/.X11-unix/X87
    Xvfb :87 -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
    XVFB_PID=$!
    for _ in $(seq 100); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.1; done
    xdotool getdisplaygeometry >/dev/null || { echo "Xvfb did not start on $DISPLAY" >&2; exit 1; }
    openbox >/dev/null 2>&1 &
    OPENBOX_PID=$!
  fi
fi
