#!/usr/bin/env bash
# The one start command: runs the MisaVex player here, under Wine, against the stand-ins.
#   bash stubs/run-player.sh [--update] [player arguments]
# Installs what it needs (Wine, Xvfb, xauth, openssl), starts the stand-in player service, builds
# the renderer stand-in package, publishes the player with the Windows deployment stand-in, places
# MisaVex.PlayReadyRenderer.msix and safety-signing-public.pem beside it and runs it under Wine (on
# $DISPLAY, else under xvfb-run). With --update it also marks the build as an installation and
# publishes a newer build for the stand-in update feed. A service it started stops when the
# player exits; one that was already running (bash stubs/start-service.sh --background [--rules FILE])
# is kept, whatever its arguments, except that --update starts it again with the update feed.
#
# Wine before 9 (Debian 12 has 8.0) has no RSA key properties in its bcrypt, which .NET needs for
# every RSA key; there Wine comes from Debian 13 in a root made with debootstrap
# (MISAVEX_WINE_ROOT, default /var/tmp/misavex-wine-root), and the player runs in it with this
# checkout, /tmp and the display bound in.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
state="$repo/.stand-ins"
update=false
if [ "${1:-}" = "--update" ]; then update=true; shift; fi
case "$(uname -m)" in aarch64|arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac
mkdir -p "$state"

needed=(xvfb:xvfb-run xauth:xauth openssl:openssl curl:curl)
[ -n "$(apt-cache policy wine64 2>/dev/null)" ] || apt-get update -qq
candidate=$(apt-cache policy wine64 2>/dev/null | awk '/Candidate:/ {print $2}')
if [ "${candidate%%.*}" -ge 9 ] 2>/dev/null; then root=""; needed+=(wine:wine wine64:/usr/lib/wine/wine64)
else root=${MISAVEX_WINE_ROOT:-/var/tmp/misavex-wine-root}; needed+=(debootstrap:debootstrap)
fi
missing=()
for pair in "${needed[@]}"; do command -v "${pair#*:}" >/dev/null || [ -x "${pair#*:}" ] || missing+=("${pair%%:*}"); done
fc-list 2>/dev/null | grep -q "DejaVu Sans" || missing+=(fonts-dejavu-core fontconfig)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" ca-certificates >/dev/null
fi
if [ -n "$root" ] && [ ! -x "$root/usr/lib/wine/wine64" ]; then
  echo "making a Debian 13 root with Wine in $root…"
  [ -x "$root/usr/bin/apt-get" ] || debootstrap --variant=minbase trixie "$root" http://deb.debian.org/debian >/dev/null
  cp /etc/resolv.conf "$root/etc/resolv.conf"
  chroot "$root" bash -c 'apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends wine64 wine libwine ca-certificates fonts-dejavu-core fontconfig >/dev/null'
fi

renderer_version=$(sed -n 's:.*<MisavexRendererVersion>\(.*\)</MisavexRendererVersion>.*:\1:p' "$repo/MisaVex/MisaVex.UniversalPlayer.csproj")
player_version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$repo/MisaVex/MisaVex.UniversalPlayer.csproj")
echo "building the renderer stand-in package $renderer_version…"
dotnet publish "$repo/stubs/PlayReadyRenderer" -c Release -r "$rid" -nologo -v q -p:RendererVersion="$renderer_version" \
  -p:RendererPackageOutput="$state/renderer" -o "$state/renderer/publish" >/dev/null
echo "publishing the player $player_version for $rid…"
rm -rf "$state/player"
dotnet publish "$repo/MisaVex" -c Release -r "$rid" --self-contained -nologo -v q -p:WindowsStandIns=true -o "$state/player" >/dev/null
cp "$state/renderer/MisaVex.PlayReadyRenderer.msix" "$state/player/"

service_args=()
if $update; then
  # The installed build carries its inventory, so the feed can offer a delta from it.
  (cd "$state/player" && find . -type f ! -name SHA256SUMS.txt | sed 's:^\./::' | LC_ALL=C sort | while IFS= read -r file; do
    printf '%s  %s\n' "$(sha256sum "$file" | cut -d' ' -f1)" "$file"; done > SHA256SUMS.txt)
  next_version="${player_version%.*}.$(( ${player_version##*.} + 1 ))"
  echo "publishing the newer player $next_version for the update feed…"
  rm -rf "$state/player-next"
  dotnet publish "$repo/MisaVex" -c Release -r "$rid" --self-contained -nologo -v q -p:WindowsStandIns=true -p:Version="$next_version" \
    -o "$state/player-next" >/dev/null
  cp "$state/renderer/MisaVex.PlayReadyRenderer.msix" "$state/player-next/"
  printf '{"installedAt":"%s"}\n' "$(date -u +%FT%TZ)" > "$state/player/windows-player-install.json"
  service_args+=(--player-payload "$state/player-next" --player-installed "$state/player")
fi

running=$(cat "$state/service.pid" 2>/dev/null || true)
if $update || [ -z "$running" ] || ! kill -0 "$running" 2>/dev/null; then bash "$repo/stubs/start-service.sh" --background "${service_args[@]}"; fi
service_pid=$(cat "$state/service.pid")
mounted=()
cleanup() {
  for point in "${mounted[@]}"; do umount "$point" 2>/dev/null || umount -l "$point" 2>/dev/null || true; done
  if [ "$service_pid" != "$running" ]; then kill "$service_pid" 2>/dev/null || true; fi
}
trap cleanup EXIT
cp "$state/safety-signing-public.pem" "$state/player/"

run=()
if [ -n "$root" ]; then
  # The root sees this checkout, /tmp (the X socket and xvfb-run's authority) and the stand-in
  # names and CA.
  for point in proc dev "${repo#/}" tmp; do
    mkdir -p "$root/$point"
    if ! mountpoint -q "$root/$point"; then mount --bind "/$point" "$root/$point"; mounted=("$root/$point" "${mounted[@]}"); fi
  done
  touch "$root/etc/hosts"
  grep "\.example" /etc/hosts | while read -r line; do grep -qxF "$line" "$root/etc/hosts" || echo "$line" >> "$root/etc/hosts"; done
  if ! cmp -s "$state/ca.pem" "$root/usr/local/share/ca-certificates/misavex-stand-in-ca.crt"; then
    mkdir -p "$root/usr/local/share/ca-certificates"
    cp "$state/ca.pem" "$root/usr/local/share/ca-certificates/misavex-stand-in-ca.crt"
    chroot "$root" update-ca-certificates >/dev/null 2>&1
  fi
  run=(chroot "$root" env HOME=/root)
fi
wine=/usr/lib/wine/wine64
export WINEPREFIX="$state/wine-prefix" WINEDEBUG="${WINEDEBUG:--all}"
if [ ! -d "$WINEPREFIX" ]; then "${run[@]}" "$wine" wineboot -i >/dev/null 2>&1 || true; fi
# Wine has no Segoe UI, the player's font: DejaVu Sans stands in for it.
"${run[@]}" "$wine" reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "Segoe UI" /d "DejaVu Sans" /f >/dev/null 2>&1
# The player must start its own wineserver: one started above, with no display, would keep it.
"${run[@]}" /usr/lib/wine/wineserver -w
# Processes the player starts (a staged build, a helper) are waited for before the display and the
# service go away.
run+=(bash -c 'cd "$0" && /usr/lib/wine/wine64 MisaVex.UniversalPlayer.exe "$@"; status=$?; /usr/lib/wine/wineserver -w; exit $status' "$state/player" "$@")
status=0
if [ -n "${DISPLAY:-}" ]; then "${run[@]}" || status=$?
else xvfb-run -a -s "-screen 0 1280x800x24" "${run[@]}" || status=$?
fi
echo "player exited with $status"
exit "$status"
