#!/usr/bin/env bash
# Builds eagleCameraRemoveDriver once, then runs the exe under Mono for each case in a scratch
# working folder, with stubs/ (cmd.exe, pnputil) first on PATH and DRIVER_STORE at a store made here.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
exe=$root/src/bin/Debug/net472/eagleCameraRemoveDriver.exe
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
dotnet build "$root/src" -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
passed=0 failed=0

check() { # description, condition
  if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

run_case() { # case name, then PUBLISHED=ORIGINAL for each package in the store
  store=$scratch/$1/store work=$scratch/$1/work
  mkdir -p "$store" "$work"
  for package in "${@:2}"; do
    printf 'Original Name: %s\nClass Name: Cameras\n' "${package#*=}" > "$store/${package%%=*}"
  done
  output=$(cd "$work" && PATH="$root/stubs:$PATH" DRIVER_STORE="$store" mono "$exe" </dev/null)
}

run_case removal oem3.inf=qccamfrontsensor8180.inf oem12.inf=qccamrearsensor8180.inf oem5.inf=surfacebattery.inf
check "removal reports completion" 'grep -qxF "Uninstallation process has been completed." <<<"$output"'
check "removal keeps only the other package" '[ "$(ls "$store")" = oem5.inf ]'
check "removal leaves enumDrivers.txt" '[ -f "$work/enumDrivers.txt" ]'
check "removal batch holds just the two delete lines" \
  'cmp -s "$work/uninstallBatch.bat" <(printf "pnputil /delete-driver %s /uninstall\r\n" oem12.inf oem3.inf)'

run_case leftovers oem8.inf=qccamfrontsensor8180.inf oem7_old.inf=qccamrearsensor8180.inf
check "leftovers: the plain oemNN.inf package is removed" '[ ! -e "$store/oem8.inf" ]'
check "leftovers: the other is reported" 'grep -qxF "FAILED! : oem7_old.inf still exists." <<<"$output"'
check "leftovers: asks to try again" 'grep -qxF "Please close the application and try again." <<<"$output"'
check "leftovers: no completion line" '! grep -qF "Uninstallation process has been completed." <<<"$output"'

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
