#!/bin/bash
# Runs the built Peplo.exe with Mono as a user would, each case in a fresh HOME; needs a display (xvfb-run).
R=$(cd "$(dirname "$0")/.." && pwd)
EXE=$R/bin/Debug/net48/Peplo.exe
passed=0 failed=0

ok() { if eval "$2"; then passed=$((passed + 1)); echo "ok   $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi; }

# A fresh HOME, with a browser registered under App Paths in HKCU, its value quoted as Windows writes it.
novo() {
  export HOME=$(mktemp -d); cd "$HOME"
  local k="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/msedge.exe"
  mkdir -p "$k"
  echo "<values><value name=\"\" type=\"string\">&quot;$NAVEGADOR&quot;</value></values>" > "$k/values.xml"
  PASTA=$HOME/.local/share/ZalvaNo/Peplo
}

# rodar KEYS EXE ARGS...: runs Peplo; KEYS, unless empty, answer the dialog it shows. Sets rc.
rodar() {
  local keys=$1; shift
  timeout 20 mono "$@" & local p=$!
  [ -z "$keys" ] || timeout 15 xdotool search --sync --onlyvisible --name '^Peplo$' sleep 0.5 key --window %1 $keys 2>/dev/null
  wait $p; rc=$?
}

NAVEGADOR=$(type -P true)
novo
# Under Mono the first shortcut (WScript.Shell) fails: the error dialog shows even when silent, exit code 1.
rodar Return "$EXE" /silencioso
ok "install: copies itself and writes the icon, then the error shows even when silent" \
  '[ $rc = 1 ] && cmp -s "$EXE" "$PASTA/Peplo.exe" && cmp -s "$R/src/icone.ico" "$PASTA/Peplo.ico"'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
