#!/usr/bin/env bash
# The one start command: runs the MisaVex player here, under Wine, against the stand-ins.
#   bash stubs/run-player.sh [--update] [player arguments]
# Installs what it needs (Wine, Xvfb, xauth, openssl), starts the stand-in player service, builds
# the renderer stand-in package, publishes the player with the Windows deployment stand-in, places
# MisaVex.PlayReadyRenderer.msix and safety-signing-public.pem beside it and runs it under Wine (on
# $DISPLAY, else under xvfb-run). With --update it also marks the build as an installation and
# publishes a newer build for the stand-in update feed. A service it started stops when the
# player exits; one that was already running (bash stubs/start-service.sh --background) is kept.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
state="$repo/.stand-ins"
update=false
if [ "${1:-}" = "--update" ]; then update=true; shift; fi
case "$(uname -m)" in aarch64|arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac
mkdir -p "$state"

missing=()
command -v wine >/dev/null || missing+=(wine)
[ -x /usr/lib/wine/wine64 ] || command -v wine64 >/dev/null || [ "$rid" = win-arm64 ] || missing+=(wine64)
command -v xvfb-run >/dev/null || missing+=(xvfb)
command -v xauth >/dev/null || missing+=(xauth)
command -v openssl >/dev/null || missing+=(openssl)
command -v curl >/dev/null || missing+=(curl)
fc-list 2>/dev/null | grep -q "DejaVu Sans" || missing+=(fonts-dejavu-core fontconfig)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" ca-certificates >/dev/null
fi
if [ -x /usr/lib/wine/wine64 ]; then wine=/usr/lib/wine/wine64; else wine=$(command -v wine64 || command -v wine); fi

renderer_version=$(sed -n 's:.*<MisavexRendererVersion>\(.*\)</MisavexRendererVersion>.*:\1:p' "$repo/002_MisaVex/MisaVex.UniversalPlayer.csproj")
player_version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$repo/002_MisaVex/MisaVex.UniversalPlayer.csproj")
echo "building the renderer stand-in package $renderer_version…"
dotnet publish "$repo/stubs/PlayReadyRenderer" -c Release -r "$rid" -nologo -v q -p:RendererVersion="$renderer_version" \
  -p:RendererPackageOutput="$state/renderer" -o "$state/renderer/publish" >/dev/null
echo "publishing the player $player_version for $rid…"
rm -rf "$state/player"
dotnet publish "$repo/002_MisaVex" -c Release -r "$rid" --self-contained -nologo -v q -p:WindowsStandIns=true -o "$state/player" >/dev/null
cp "$state/renderer/MisaVex.PlayReadyRenderer.msix" "$state/player/"

service_args=()
if $update; then
  # The installed build carries its inventory, so the feed can offer a delta from it.
  (cd "$state/player" && find . -type f ! -name SHA256SUMS.txt | sed 's:^\./::' | LC_ALL=C sort | while IFS= read -r file; do
    printf '%s  %s\n' "$(sha256sum "$file" | cut -d' ' -f1)" "$file"; done > SHA256SUMS.txt)
  next_version="${player_version%.*}.$(( ${player_version##*.} + 1 ))"
  echo "publishing the newer player $next_version for the update feed…"
  rm -rf "$state/player-next"
  dotnet publish "$repo/002_MisaVex" -c Release -r "$rid" --self-contained -nologo -v q -p:WindowsStandIns=true -p:Version="$next_version" \
    -o "$state/player-next" >/dev/null
  cp "$state/renderer/MisaVex.PlayReadyRenderer.msix" "$state/player-next/"
  printf '{"installedAt":"%s"}\n' "$(date -u +%FT%TZ)" > "$state/player/windows-player-install.json"
  service_args+=(--player-payload "$state/player-next" --player-installed "$state/player")
fi

running=$(cat "$state/service.pid" 2>/dev/null || true)
bash "$repo/stubs/start-service.sh" --background "${service_args[@]}"
service_pid=$(cat "$state/service.pid")
if [ "$service_pid" != "$running" ]; then trap 'kill "$service_pid" 2>/dev/null || true' EXIT; fi
cp "$state/safety-signing-public.pem" "$state/player/"

export WINEPREFIX="$state/wine" WINEDEBUG="${WINEDEBUG:--all}"
[ -d "$WINEPREFIX" ] || "$wine" wineboot -i >/dev/null 2>&1 || true
# Wine has no Segoe UI, the player's font: DejaVu Sans stands in for it.
"$wine" reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "Segoe UI" /d "DejaVu Sans" /f >/dev/null 2>&1
cd "$state/player"
# Processes the player starts (a staged build, a helper) are waited for before the display and the
# service go away.
wineserver=$(dirname "$wine")/wineserver; [ -x "$wineserver" ] || wineserver=wineserver
run=(bash -c '"$0" MisaVex.UniversalPlayer.exe "$@"; status=$?; "'"$wineserver"'" -w; exit $status' "$wine" "$@")
status=0
if [ -n "${DISPLAY:-}" ]; then "${run[@]}" || status=$?
else xvfb-run -a -s "-screen 0 1280x800x24" "${run[@]}" || status=$?
fi
echo "player exited with $status"
exit "$status"
