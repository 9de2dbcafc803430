#!/bin/bash
# Runs the built Peplo.exe with Mono as a user would, each case in a fresh HOME; needs a display (xvfb-run).
R=$(cd "$(dirname "$0")/.." && pwd)
EXE=$R/bin/Debug/net48/Peplo.exe
NAVEGADOR=$R/stubs/msedge.exe
PATH=$R/stubs:$PATH
passed=0 failed=0

ok() { if eval "$2"; then passed=$((passed + 1)); echo "ok   $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi; }

# A fresh HOME, with a browser registered under App Paths in HKCU, its value quoted as Windows writes it.
novo() {
  export HOME=$(mktemp -d); cd "$HOME"
  local k="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/msedge.exe"
  mkdir -p "$k"
  echo "<values><value name=\"\" type=\"string\">&quot;$NAVEGADOR&quot;</value></values>" > "$k/values.xml"
  PASTA=$HOME/.local/share/ZalvaNo/Peplo
  CHAVE=$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/zalvano-peplo
}

# An installed state as Instalar leaves it on Windows: the folder, both shortcuts and the uninstall key.
instalado() {
  novo; mkdir -p "$PASTA" "$HOME/Desktop" "$CHAVE"
  cp "$EXE" "$PASTA/Peplo.exe"; cp "$R/src/icone.ico" "$PASTA/Peplo.ico"
  touch "$HOME/Desktop/Peplo.lnk" Peplo.lnk
  echo '<values><value name="DisplayName" type="string">Peplo</value></values>' > "$CHAVE/values.xml"
}

# rodar KEYS EXE ARGS...: runs Peplo; KEYS, unless empty, answer the dialog it shows. Sets rc.
rodar() {
  local keys=$1; shift
  timeout 20 mono "$@" & local p=$!
  [ -z "$keys" ] || timeout 15 xdotool search --sync --onlyvisible --name '^Peplo$' sleep 0.5 key --window %1 $keys 2>/dev/null
  wait $p; rc=$?
}

novo
rodar "" "$EXE" /abrir
ok "open: starts the browser in app mode, no dialog" \
  '[ $rc = 0 ] && [ "$(cat msedge.exe.log)" = "--app=https://zalvano-store.example/app/peplo/ --start-maximized" ]'

novo
# Under Mono the first shortcut (WScript.Shell) fails: the error dialog shows even when silent, exit code 1.
rodar Return "$EXE" /silencioso
ok "install: copies itself and writes the icon, then the error shows even when silent" \
  '[ $rc = 1 ] && cmp -s "$EXE" "$PASTA/Peplo.exe" && cmp -s "$R/src/icone.ico" "$PASTA/Peplo.ico"'
rm "$PASTA/Peplo.ico"
rodar Return "$PASTA/Peplo.exe" /silencioso
ok "install: the installed copy, run again, does not copy itself over itself and rewrites the icon" \
  'cmp -s "$R/src/icone.ico" "$PASTA/Peplo.ico"'

instalado
rodar "" "$PASTA/Peplo.exe" /abrir /desinstalar /silencioso
ok "uninstall: wins over /abrir, removes the shortcuts, the key and the icon" \
  '[ $rc = 0 ] && [ ! -e msedge.exe.log ] && [ ! -e Desktop/Peplo.lnk ] && [ ! -e Peplo.lnk ] && [ ! -e "$CHAVE" ] && [ ! -e "$PASTA/Peplo.ico" ]'
for i in $(seq 20); do [ -e "$PASTA" ] && sleep 0.5; done
ok "uninstall: cmd.exe removes the folder after the program ends" '[ ! -e "$PASTA" ]'
rodar "" "$EXE" /desinstalar /silencioso
ok "uninstall: run again, still succeeds" '[ $rc = 0 ]'

instalado
rodar "Tab Return" "$PASTA/Peplo.exe" /desinstalar
ok "uninstall: answering No removes nothing" \
  '[ $rc = 0 ] && [ -e Desktop/Peplo.lnk ] && [ -e Peplo.lnk ] && [ -e "$CHAVE" ] && [ -e "$PASTA/Peplo.ico" ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
