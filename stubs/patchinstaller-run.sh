#!/usr/bin/env bash
# Lays out a run folder for PatchInstaller: its build (with RANUManager.exe), the installer
# stand-ins as SQLEXPR.EXE and Update.exe, and a copy of the stand-in registry. Given a product
# code as well, it starts the SQL Server stand-in (serving DIR/instances.txt) and PatchInstaller
# with that code, on a display (Xvfb where there is none). Build first (dotnet build ZENMEREX.slnx).
# Usage: stubs/patchinstaller-run.sh DIR [PRODUCT CODE]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1"
cd "$1"
cp "$root"/ZENMEREX.PatchInstaller/bin/Debug/net48/* .
cp "$root"/stubs/InstallerStandIn/bin/Debug/net48/InstallerStandIn.exe SQLEXPR.EXE
cp "$root"/stubs/InstallerStandIn/bin/Debug/net48/InstallerStandIn.exe Update.exe
rm -rf registry
cp -r "$root"/stubs/registry registry
# Mono's Process.Start looks for an executable file of the literal name PatchInstaller starts.
for program in RANUManager.exe SQLEXPR.EXE Update.exe; do
  chmod +x "$program"
  ln -sf "$program" ".\\$program"
done
[ $# -ge 2 ] || exit 0

touch instances.txt
mono "$root"/stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe instances.txt &
trap 'kill $!' EXIT
export MONO_REGISTRY_PATH="$PWD/registry" NTLM_USER_FILE="$root/stubs/ntlm-user" MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  mono PatchInstaller.exe "$2"
else
  xvfb-run -a mono PatchInstaller.exe "$2"
fi
