#!/usr/bin/env bash
# Builds install.exe and runs it as the README's start command does, on the device
# stand-in (stubs/device.sh, run as root), each case from a fresh flash disk.
set -u
cd "$(dirname "$0")/.."
dotnet build install.csproj -o bin -nologo -v q || exit 1
passed=0 failed=0 out=
start() { out=$(MONO_IOMAP=all LD_LIBRARY_PATH=/windows mono "${exe:-bin/install.exe}" "$@" 2>&1); }
has() { grep -qF -- "$1" <<<"$out"; }
check() {
  bash stubs/device.sh
  if "$1"; then passed=$((passed + 1)); else failed=$((failed + 1)); printf 'FAIL: %s\n%s\n' "$1" "$out"; fi
}

one_package_installed_and_resource_made_live() {
  touch /FFSDISK/a.cab
  mkdir /FFSDISK/WR50_Firmware/QVGA
  touch /FFSDISK/WR50_Firmware/QVGA/app.resources.dll.de
  start /FFSDISK/a.cab
  has 'Arg:/noaskdest /delete 0 /noui /noUninstall "/FFSDISK/a.cab"' &&
    has 'wceload: /noaskdest /delete 0 /noui /noUninstall /FFSDISK/a.cab' && has 'Installed 0' &&
    [ -f /FFSDISK/WR50_Firmware/QVGA/app.resources.dll ] && [ ! -e /FFSDISK/WR50_Firmware/QVGA/app.resources.dll.de ]
}
check one_package_installed_and_resource_made_live

missing_package_starts_no_installer() {
  start /FFSDISK/none.cab
  has 'Cab File /FFSDISK/none.cab not found' && ! has 'wceload:'
}
check missing_package_starts_no_installer

pkgdir=$(mktemp -d)
cp bin/install.exe "$pkgdir"
echo '[assembly: System.Reflection.AssemblyVersion("5.0.1.2")] class Loader { static void Main() {} }' >"$pkgdir/loader.cs"

no_argument_installs_both_and_points_boot_entry_at_loader_copy() {
  touch "$pkgdir/wr50.cab" "$pkgdir/WR50Loader.cab"
  mcs -out:/FFSDISK/WR50_LOADER/Peldetix.Loader.WR50.exe "$pkgdir/loader.cs" >/dev/null
  exe=$pkgdir/install.exe start
  has "wceload: /noaskdest /delete 0 /noui /noUninstall $pkgdir/wr50.cab" &&
    has "wceload: /noaskdest /delete 0 /noui /noUninstall $pkgdir/WR50Loader.cab" &&
    [ -f /FFSDISK/WR50_LOADER/Peldetix.Loader.WR50.5.0.1.2.exe ] &&
    grep -qzE 'name="Launch50"[^<]*>[^<]*WR50_LOADER/Peldetix\.Loader\.WR50\.5\.0\.1\.2\.exe<' /etc/mono/registry/LocalMachine/init/values.xml
}
check no_argument_installs_both_and_points_boot_entry_at_loader_copy

no_argument_without_packages_starts_no_installer() {
  rm -f "$pkgdir"/*.cab
  exe=$pkgdir/install.exe start
  has 'No WR50.cab nor WR50Loader.cab File found !!' && ! has 'wceload:'
}
check no_argument_without_packages_starts_no_installer

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
