#!/bin/bash
# Builds both programs and drives them as processes under X ($DISPLAY), the way a user does, with
# xdotool; each case has its own HOME, Mono registry, package folder and install folder.
cd "$(dirname "$0")/.." || exit 1
ROOT=$PWD
dotnet build RobinInstaller.slnx -nologo -v q || exit 1
BIN=$ROOT/RobinInstaller/bin/Debug/net48
UNINSTALL=$ROOT/RobinUninstall/bin/Debug/net48/uninstall.exe
SCRIPT=$ROOT/sample/install.script.ri
KEY=software/microsoft/windows/currentversion/uninstall/{5a1e2b3c-0000-4000-8000-000000000001}
passed=0 failed=0

check() {	# DESCRIPTION COMMAND...
	if "${@:2}" >/dev/null; then passed=$((passed+1)); else failed=$((failed+1)); echo "FAIL: $1"; fi
}
absent() { for f; do [ ! -e "$f" ] || return 1; done; }
wins() {	# NAME: the ids of the windows with this exact name
	local w
	for w in $(xdotool search --name . 2>/dev/null); do
		[ "$(xdotool getwindowname "$w" 2>/dev/null)" = "$1" ] && echo "$w"
	done
}
win() {		# NAME: waits up to 20 s for a window with this exact name and prints the first id
	local i w
	for i in $(seq 60); do
		w=$(wins "$1" | head -1)
		[ -n "$w" ] && { echo "$w"; return 0; }
		sleep 0.3
	done
	return 1
}
click() { local w; w=$(win "$1") && xdotool mousemove --window "$w" "${2:-5}" "${3:-5}" click 1 && sleep 0.7; }
answer() { win "$1" >/dev/null && xdotool key "${2:-Return}" && sleep 0.7; }
ended() { local i; for i in $(seq 50); do kill -0 "$1" 2>/dev/null || return 0; sleep 0.2; done; return 1; }
mkzip() {	# ZIP FILE...: each FILE under its path relative to here, with '\' between its parts
	python3 -c 'import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as z:
    [z.write(f, f.replace("/", "\\")) for f in sys.argv[2:]]' "$@"
}
fresh() {	# a new HOME, registry, package folder (installer and core) and install folder path
	T=$(mktemp -d)
	export HOME=$T/home MONO_REGISTRY_PATH=$T/reg
	sh "$ROOT/stubs/profile.sh"
	PKG=$T/pkg APP=$T/inst/App MENU="$HOME/.local/share/applications/Sample App"
	mkdir -p "$PKG" "$T/core/sub"
	cp "$BIN"/*.exe "$BIN"/*.dll "$PKG"
	echo one > "$T/core/app.txt"
	echo two > "$T/core/sub/b.txt"
	(cd "$T/core" && mkzip "$PKG/core" app.txt sub/b.txt)
}
data() {	# FILE...: the package's data
	cp "$@" "$PKG" && (cd "$PKG" && mkzip data "${@##*/}" && rm "${@##*/}")
}
start() {	# DIR EXE: starts a program from its own folder; its pid is in PID
	(cd "$1" && MONO_IOMAP=all exec mono "$2" >>"$T/log" 2>&1) &
	PID=$!
}
folder() {	# DIR: types DIR into the install-folder box
	click 'C:\Program Files\Sample App\' && xdotool key End shift+Home && xdotool type --delay 10 "$1\\"
}
install_form() {	# DIR: starts the installer and types DIR as the install folder
	start "$PKG" RobinInstaller.exe
	win "Установка программы Sample App" >/dev/null && folder "$1"
}
finish() { pkill -9 -f "mono (RobinInstaller|uninstall).exe"; wait 2>/dev/null; rm -rf "$T"; }

test_installer_form() {
	fresh; data "$SCRIPT" "$UNINSTALL"
	start "$PKG" RobinInstaller.exe
	check "installer form shows the app name" win "Установка программы Sample App"
	check "splash closed" [ "$(wins "Robin Installer" | wc -l)" = 1 ]
	finish
}

test_installer_without_data() {
	fresh
	start "$PKG" RobinInstaller.exe
	win "Ошибка" >/dev/null
	check "no data: no form shown" [ -z "$(xdotool search --onlyvisible --name 'Robin Installer')" ]
	check "no data: error box" answer "Ошибка"
	check "no data: process ends without a form" ended "$PID"
	finish
}

test_uninstaller_without_script() {
	fresh; mkdir -p "$APP"; cp "$UNINSTALL" "$APP"
	start "$APP" uninstall.exe
	check "no script: error box" answer "OK"
	check "no script: process ends" ended "$PID"
	finish
}

test_uninstaller_exit() {
	fresh; mkdir -p "$APP"; cp "$UNINSTALL" "$APP"; echo x > "$APP/a.txt"
	printf 'Test App\n%s\n[registry]\n' "$APP/a.txt" > "$APP/uninstall.script.ri"
	start "$APP" uninstall.exe
	check "uninstaller names the program" win "Деинсталляция программы Test App"
	click "Выход"
	check "Выход: process ends" ended "$PID"
	check "Выход: files stay" [ -f "$APP/a.txt" -a -f "$APP/uninstall.script.ri" ]
	finish
}

test_install_and_uninstall() {
	fresh; data "$SCRIPT" "$UNINSTALL"
	install_form "$APP"
	click "Создать ярлык на Рабочем Столе"
	click "Установить"
	check "install: success box" answer "Успех"
	check "install: process ends" ended "$PID"
	check "install: files unzipped" [ "$(cat "$APP/app.txt" "$APP/sub/b.txt")" = "$(printf 'one\ntwo')" ]
	check "install: menu shortcuts" grep -q "TargetPath=$APP.sample.cmd" "$MENU/Sample App.lnk"
	check "install: second menu shortcut" grep -q "TargetPath=$APP.readme.txt" "$MENU/Readme.lnk"
	check "install: desktop shortcut" grep -q "TargetPath=$APP.sample.cmd" "$HOME/Desktop/Запуск Sample App.lnk"
	check "install: uninstall entry" [ "$(grep -c '<value name=' "$T/reg/LocalMachine/$KEY/values.xml")" = 10 ]
	check "install: script's registry values" grep -q "Sample App" "$HOME/.mono/registry/CurrentUser/software/robinsample/values.xml"
	check "install: uninstall script" grep -q 'HKEY_CURRENT_USER\\Software\\RobinSample' "$APP/uninstall.script.ri"
	check "install: uninstall.exe copied" cmp -s "$UNINSTALL" "$APP/uninstall.exe"
	check "install: data files removed" absent "$PKG/install.script.ri" "$PKG/uninstall.exe"
	start "$APP" uninstall.exe
	click "Деинсталлировать"
	check "uninstall: success box" answer "Успех"
	check "uninstall: process ends" ended "$PID"
	check "uninstall: files, shortcuts and keys removed" absent "$APP/sub" "$APP/app.txt" "$APP/uninstall.script.ri" \
		"$MENU" "$HOME/Desktop/Запуск Sample App.lnk" "$T/reg/LocalMachine/$KEY" "$HOME/.mono/registry/CurrentUser/software/robinsample"
	check "uninstall: only uninstall.exe is left" [ "$(ls "$APP")" = uninstall.exe ]
	finish
}

test_rollback() {
	fresh; data "$SCRIPT"
	install_form "$APP"
	click "Создать ярлык на Рабочем Столе"
	click "Установить"
	check "rollback: error box" answer "Ошибка"
	check "rollback: every step undone" absent "$APP" "$MENU" "$HOME/Desktop/Запуск Sample App.lnk" \
		"$T/reg/LocalMachine/$KEY" "$HOME/.mono/registry/CurrentUser/software/robinsample"
	click "Установить"
	check "rollback: form enabled again" answer "Ошибка"
	finish
}

test_rollback_into_existing_folders() {
	fresh; data "$SCRIPT"
	mkdir -p "$APP" "$MENU/old"; echo x > "$APP/x.txt"; echo x > "$MENU/x.txt"
	install_form "$APP"
	click "Установить"
	answer "Вопрос"
	check "rollback into existing: error box" answer "Ошибка"
	check "rollback into existing: unzipped files and links removed" absent "$APP/app.txt" "$APP/sub" \
		"$MENU/Readme.lnk" "$MENU/Sample App.lnk"
	check "rollback into existing: what was there stays" [ -f "$APP/x.txt" -a -f "$MENU/x.txt" -a -d "$MENU/old" ]
	finish
}

test_declined_folder() {
	fresh; data "$SCRIPT" "$UNINSTALL"
	mkdir -p "$T/old"; echo x > "$T/old/x.txt"
	install_form "$T/old"
	click "Установить"
	click "No"
	check "declined: nothing written" absent "$HOME/.local/share/applications" "$HOME/.mono/registry/CurrentUser/software/robinsample"
	check "declined: folder untouched" [ "$(ls "$T/old")" = x.txt ]
	folder "$APP"
	click "Установить"
	check "declined: second install succeeds" answer "Успех"
	check "declined: second install writes files" [ -f "$APP/app.txt" ]
	finish
}

test_browse_buttons() {
	fresh; data "$SCRIPT" "$UNINSTALL"
	mkdir -p "$HOME/Desktop/Target" "$HOME/.local/share/applications/Games"
	start "$PKG" RobinInstaller.exe
	win "Установка программы Sample App" >/dev/null
	click "Обзор..." && click "Browse For Folder" 95 135 && xdotool key Return && sleep 0.7
	xdotool mousemove --window "$(wins "Обзор..." | tail -1)" 5 5 click 1; sleep 0.7
	click "Browse For Folder" 110 87 && xdotool key Right && sleep 0.7 && xdotool key Down && sleep 0.7 && xdotool key Return
	sleep 0.7
	click "Установить"
	answer "Вопрос"
	check "browse: installs into the chosen folder" answer "Успех"
	check "browse: files in the chosen folder" [ -f "$HOME/Desktop/Target/app.txt" ]
	check "browse: shortcuts in the chosen menu subfolder" [ -f "$HOME/.local/share/applications/Games/SampleApp/Readme.lnk" ]
	finish
}

test_uninstaller_report() {
	fresh; mkdir -p "$APP/keep" "$HOME/.mono/registry/CurrentUser/software/robintest"
	cp "$UNINSTALL" "$APP"; echo x > "$APP/a.txt"; echo x > "$APP/keep/k.txt"
	printf 'Test App\n%s\n?%s\n[registry]\nHKEY_NOWHERE\\Software\\X\nHKEY_CURRENT_USER\\Software\\RobinTest\n' \
		"$APP/a.txt" "$APP/keep" > "$APP/uninstall.script.ri"
	start "$APP" uninstall.exe
	click "Деинсталлировать"
	check "report: box" answer "Частичный успех"
	check "report: process ends" ended "$PID"
	check "report: non-empty '?' folder stays" [ -f "$APP/keep/k.txt" ]
	check "report: listed file and real key removed" absent "$APP/a.txt" "$HOME/.mono/registry/CurrentUser/software/robintest"
	finish
}

for t in $(declare -F | awk '/ test_/ {print $3}'); do $t; done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
