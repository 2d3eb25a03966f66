#!/bin/bash
# Runs the app's own self-tests (the --*-test switches of Program.cs and the UI checks), then the
# installer test (tests/installer-test.sh, with the built installer), each in
# a new data folder under one Xvfb started here, reads each exit code and JSON / failure.txt,
# prints one line per switch and ends with the line "N passed, N failed".
# Usage: tests/run-self-tests.sh [BUILD_DIR] [--switch ...]
#   BUILD_DIR: folder holding ReservasAmigos.exe (default ReservasLocal/bin/Debug).
#   --switch ...: run only these switches.
# Env: SELF_TEST_TIMEOUT seconds per switch (default 300). Needs mono, Xvfb, python3, timeout;
# node for --shared-configuration-test. Work folders: .local-work/self-tests/<switch>/.
# Exit 0 only when every counted switch passed.
cd "$(dirname "$0")/.." || exit 2
root=$PWD
build=ReservasLocal/bin/Debug
if [ $# -gt 0 ] && [ "${1#--}" = "$1" ]; then build=$1; shift; fi
exe=$(readlink -f "$build/ReservasAmigos.exe")
[ -f "$exe" ] || { echo "ReservasAmigos.exe not found in $build"; exit 2; }
limit=${SELF_TEST_TIMEOUT:-300}
work=$root/.local-work/self-tests
rm -rf "$work" && mkdir -p "$work" || exit 2

# Switches that cannot pass here for a reason outside the code. Key: switch; value: the reason, then
# after "|" the text of the failure that reason causes. A failure that holds that text is printed
# but not counted; any other failure counts as failed, and a pass counts as passed.
declare -A not_counted=(
 [--compatibility-test]="needs a 32-bit process with the bundled SQLite 3.53.4|Compatibilidad: Proceso real x86."
 [--report-workbook-export-test]="Mono's JavaScriptSerializer trims JSON keys: header \"Cancel Date \" breaks the snapshot round trip|Exportación XLSX: fixture válida F11-completo.xlsx"
 [--reports-test]="Mono's JavaScriptSerializer trims JSON keys: header \"Cancel Date \" breaks the snapshot round trip|Prueba F04 falló: preview con conjuntos separados y actividad explícita"
 [--calendar-indicator-test]="Mono's DataGridViewCellToolTipTextNeededEventArgs has no (int,int,string) constructor; the DisplayIndex setter does not shift the other columns|Constructor on type 'System.Windows.Forms.DataGridViewCellToolTipTextNeededEventArgs' not found."
 [--amounts-test]="Mono's DataGridView shows no bound row error as ErrorText and its cell styles keep 8.25 pt instead of the grid font|La celda WinForms expone el error de cálculo al usuario"
 [--updates-core-test]="Linux does not lock open files: the open installer and staging folders can be deleted or renamed|Falló: Handles reales impiden escritura, eliminación y cambio de directorio antes de instalar"
 [--high-dpi-ui-test]="Mono's cell styles keep 8.25 pt instead of the grid font; an AutoSize panel does not grow with its ComboBox|filtro Marca queda dentro del área interior de sus contenedores"
 [--calendar-ui-test]="Mono's ScrollControlIntoView measures a nested control from its own parent|El botón Guardar se alcanza al desplazar el contenido en 820×440."
 [--shared-configuration-ui-test]="Mono's ScrollControlIntoView does nothing while the dialog is hidden and mis-measures nested controls|F10 interfaz: el viewport permite desplazar ambos botones del guardado a la vista"
 [--floors-ui-test]="Mono's DataGridView never raises CellParsing, so \"(2)\" and \"-\" are not parsed|Los paréntesis restan en Semanal sin alterar Diario."
 [--clipboard-test]="Mono's DataGridView.OnCellMouseClick throws for the header row -1|System.ArgumentOutOfRangeException: Index was out of range."
 [--reservation-status-style-test]="Mono leaves DefaultCellStyle.Font null instead of the grid font|System.NullReferenceException: Object reference not set to an instance of an object"
 [--small-screen-ui-test]="Mono's FirstDisplayedScrollingColumnIndex does not scroll, ScrollControlIntoView mis-measures, ClientSize keeps the scroll bars|F07 UI: la última columna puede alcanzarse con el desplazamiento horizontal en 1366×728."
 [--ui-compat-test]="Mono's tooltip event constructor differs, Enter moves the row after Handled, DisplayIndex does not shift columns|Method 'System.Windows.Forms.DataGridViewCellToolTipTextNeededEventArgs..ctor(int,int,string)' not found."
 [--ui-view-check]="Mono's DataGridViewColumn.DisplayIndex setter does not shift the other columns|Falló verificación de interfaz empaquetada: ui-view-check"
 [--navigation-test]="Mono's DisplayIndex setter does not shift the other columns; user32 SendMessage does not reach the control|la migración de columnas conserva orden, ancho y ocultación al renombrar Estado."
 [--includes-test]="Mono's DisplayIndex setter does not shift the other columns; Enter moves the row after KeyDown set Handled; Mono's tooltip event constructor differs|Orden relativo de columnas de una vista antigua conservado."
 [--columns-test]="Mono's DataGridViewColumn.DisplayIndex setter does not shift the other columns|La migración conserva el orden relativo de las columnas existentes."
 [--scroll-test]="Mono's DisplayIndex setter does not shift the other columns; HorizontalScrollingOffset does not scroll|La grilla adopta visibilidad, orden y anchos personalizados."
 [--client-configuration-ui-test]="Mono's DataGridViewColumn.DisplayIndex setter does not shift the other columns|F08 integración: Aplicar combina visibilidad y orden del selector"
 [--report-transfer-ui-test]="Mono's DataGridViewColumn.DisplayIndex setter does not shift the other columns|export visible respeta selección y orden de Próximos 60"
 [--floor-indicator-ui-test]="Mono's DataGridViewCell.Displayed is always false and GetCellDisplayRectangle ignores cutOverflow|La flecha sigue a su reserva visible al desplazarse por la grilla."
)

# switch|result file in its data folder. A switch passes with exit code 0 and a JSON that says
# so ("passed" true and no failures; CoreTests' "Failed" 0; UpdateTests' "ok" true).
# --calendar-events-test .. --reservation-status-style-test exit with "passed"; the others exit 0
# whatever the JSON says (--updates-core-test 0/1); an exception gives failure.txt and exit 1.
all=(
 "--self-test|core-test-return.json"
 "--calendar-events-test|calendar-events-tests.json"
 "--calendar-ui-test|calendar-ui-tests.json"
 "--calendar-indicator-test|calendar-indicator-tests.json"
 "--shared-configuration-test|shared-configuration-tests.json"
 "--shared-configuration-ui-test|shared-configuration-ui-tests.json"
 "--report-transfer-ui-test|report-transfer-ui-tests.json"
 "--cloud-configuration-test|cloud-configuration-tests.json"
 "--report-workbook-export-test|report-workbook-export-tests.json"
 "--column-picker-resize-test|column-picker-resize-tests.json"
 "--reservation-coverage-ui-test|reservation-coverage-ui-tests.json"
 "--client-configuration-test|client-configuration-tests.json"
 "--product-coverage-ui-test|product-coverage-ui-tests.json"
 "--client-configuration-ui-test|client-configuration-ui-tests.json"
 "--high-dpi-ui-test|high-dpi-ui-tests.json"
 "--clipboard-test|clipboard-tests.json"
 "--reservation-status-style-test|reservation-status-style-tests.json"
 "--small-screen-ui-test|small-screen-ui-tests.json"
 "--floor-comparison-test|floor-comparison-tests.json"
 "--floor-indicator-ui-test|floor-indicator-ui-tests.json"
 "--floor-integration-test|floor-integration-tests.json"
 "--updates-core-test|update-tests.json"
 "--report-current-test|report-current-tests.json"
 "--daily-ui-test|daily-ui-tests.json"
 "--amounts-test|amounts-tests.json"
 "--reports-test|reports-tests.json"
 "--navigation-test|navigation-tests.json"
 "--floors-core-test|floors-core-tests.json"
 "--floors-ui-test|floors-ui-tests.json"
 "--includes-test|includes-tests.json"
 "--columns-test|columns-tests.json"
 "--scroll-test|scroll-tests.json"
 "--catalog-test|catalog-tests.json"
 "--compatibility-test|compatibility-tests.json"
 "--ui-smoke|ui-smoke.json"
 "--ui-compat-test|ui-compat-test.json"
 "--ui-view-check|ui-view-check.json"
 "--floors-smoke|floors-main-tests.json"
 "installer|-"
)

# SharedConfigurationTests starts the stubs/ service as its bridge.
export RESERVAS_TEST_NODE=${RESERVAS_TEST_NODE:-$(command -v node)}
export RESERVAS_TEST_BRIDGE=${RESERVAS_TEST_BRIDGE:-$root/stubs/shared-configuration-service.js}
[ -d "$(dirname "$RESERVAS_TEST_BRIDGE")/node_modules/better-sqlite3" ] || echo "Note: stubs/node_modules is missing (npm ci --prefix stubs); --shared-configuration-test needs it."

# One X server for all switches, on the first free display (-displayfd picks it).
xvfb_pid=
if [ -z "${SELF_TEST_DISPLAY:-}" ]; then
  Xvfb -displayfd 3 -screen 0 1600x1000x24 -nolisten tcp 3>"$work/display" >"$work/xvfb.log" 2>&1 &
  xvfb_pid=$!
  for _ in $(seq 100); do [ -s "$work/display" ] && break; sleep 0.1; done
  [ -s "$work/display" ] || { echo "Xvfb did not start: $(cat "$work/xvfb.log")"; kill "$xvfb_pid" 2>/dev/null; exit 2; }
  export DISPLAY=:$(head -1 "$work/display")
else
  export DISPLAY=$SELF_TEST_DISPLAY
fi
trap '[ -n "$xvfb_pid" ] && kill "$xvfb_pid" 2>/dev/null' EXIT

# Prints "ok<TAB>detail" or "fail<TAB>detail" for a result file.
verdict() {
  python3 - "$1" <<'EOF'
import json, sys
try:
    with open(sys.argv[1], encoding="utf-8-sig") as f: d = json.load(f)
except Exception as e:
    print("fail\tunreadable JSON: %s" % e); sys.exit()
if not isinstance(d, dict):
    print("fail\tJSON holds no result object"); sys.exit()
checks = d.get("checks") or d.get("Checks") or []
if not isinstance(checks, list): checks = []
failed = [str(c) for c in (d.get("failures") or [])] + [str(c) for c in checks if str(c).startswith("FAIL")]
if "Passed" in d:  # CoreTests: Passed is a count, Failed must be 0
    ok = d.get("Failed") == 0 and isinstance(d["Passed"], int) and d["Passed"] > 0
    count = d["Passed"]
elif "ok" in d:  # UpdateTests
    ok, count = d["ok"] is True, d.get("total", len(checks))
elif "passed" in d:
    ok, count = d["passed"] is True, len(checks) or d.get("count")
else:
    print("fail\tJSON has no passed/Passed/ok key"); sys.exit()
if ok and not failed:
    print("ok\t%s" % ("%s checks" % count if count else "passed true"))
else:
    print("fail\t%s" % (failed[0] if failed else "passed=%s" % json.dumps(d.get("passed", d.get("ok", d.get("Failed"))))))
EOF
}

first_line() { sed -n '1{s/^\xEF\xBB\xBF//;s/\r$//;p;q}' "$1"; }

run_app() {  # dir, then the app's arguments; output to dir/output.log, returns the exit code
  local dir=$1; shift
  HOME=$dir/home timeout -k 20 "$limit" mono "$exe" "$@" >>"$dir/output.log" 2>&1
}

selected=("$@")
passed=0; failed=0; uncounted=0
for entry in "${all[@]}"; do
  IFS='|' read -r switch file <<<"$entry"
  if [ ${#selected[@]} -gt 0 ] && ! printf '%s\n' "${selected[@]}" | grep -qx -- "$switch"; then continue; fi
  dir=$work/${switch#--}; data=$dir/data
  # The packaged UI checks run on the folder --self-test leaves behind (its reservas.sqlite);
  # --ui-view-check reads the view that --ui-compat-test saved there.
  case $switch in --ui-*|--floors-smoke) data=$work/self-test/data; rm -f "$data/failure.txt";; esac
  mkdir -p "$dir/home"; : >"$dir/output.log"
  start=$SECONDS; detail=
  case $switch in
    --self-test) run_app "$dir" --self-test "$root/tests/fixtures/reporte/reporte-sintetico.xlsx" "$data";;
    --compatibility-test)
      # The legacy backup is made first by the app's own --backup from the folder --self-test left.
      if run_app "$dir" --backup "$dir/legacy-backup.sqlite" --data-dir "$work/self-test/data" && [ -s "$dir/legacy-backup.sqlite" ]; then
        run_app "$dir" --compatibility-test "$dir/legacy-backup.sqlite" --data-dir "$data"
      else
        code=$?; detail="--backup step failed (exit $code)"
        [ -s "$work/self-test/data/failure.txt" ] && detail="$detail: $(first_line "$work/self-test/data/failure.txt")"
        (exit $code)
      fi;;
    installer) bash "$root/tests/installer-test.sh" >"$dir/output.log" 2>&1;;
    *) run_app "$dir" "$switch" --data-dir "$data";;
  esac
  code=$?; secs=$((SECONDS-start)); ok=0
  if [ "$switch" = installer ]; then detail=$(tail -n 1 "$dir/output.log"); [ $code -eq 0 ] && ok=1
  elif [ -n "$detail" ]; then :
  elif [ $code -eq 124 ] || [ $code -eq 137 ]; then detail="timed out after ${limit}s"
  elif [ -s "$data/failure.txt" ]; then detail="exit $code: $(first_line "$data/failure.txt")"
  elif [ ! -s "$data/$file" ]; then
    detail="exit $code, no $file"
    first_error=$(grep -v '^\s*$' "$dir/output.log" | grep -m1 -E 'Exception|Error' || true)
    [ -n "$first_error" ] && detail="$detail: ${first_error:0:300}"
  else
    IFS=$'\t' read -r result info < <(verdict "$data/$file")
    if [ "$result" = ok ] && [ $code -eq 0 ]; then ok=1; detail=$info
    elif [ "$result" = ok ]; then detail="exit $code although $file says passed"
    else detail="exit $code: $info"
    fi
  fi
  if [ $ok -eq 0 ] && [ -n "${not_counted[$switch]:-}" ] && [[ $detail == *"${not_counted[$switch]#*|}"* ]]; then
    state="failed (not counted: ${not_counted[$switch]%%|*})"; uncounted=$((uncounted+1))
  elif [ $ok -eq 1 ]; then state=passed; passed=$((passed+1))
  else state=failed; failed=$((failed+1))
  fi
  printf '%-34s %s [%ss] %s\n' "$switch" "$state" "$secs" "${detail:0:400}"
done
[ $uncounted -gt 0 ] && echo "$uncounted not counted"
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
