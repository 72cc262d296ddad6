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

one_package_installed_and_resource_replaces_read_only_live_file() {
  touch /FFSDISK/a.cab
  mkdir /FFSDISK/WR50_Firmware/QVGA
  echo new >/FFSDISK/WR50_Firmware/QVGA/app.resources.dll.de
  echo old >/FFSDISK/WR50_Firmware/QVGA/app.resources.dll
  chmod 444 /FFSDISK/WR50_Firmware/QVGA/app.resources.dll
  start /FFSDISK/a.cab
  has 'Arg:/noaskdest /delete 0 /noui /noUninstall "/FFSDISK/a.cab"' &&
    has 'wceload: /noaskdest /delete 0 /noui /noUninstall /FFSDISK/a.cab' && has 'Installed 0' &&
    [ "$(ls /FFSDISK/WR50_Firmware/QVGA)" = app.resources.dll ] && [ "$(cat /FFSDISK/WR50_Firmware/QVGA/app.resources.dll)" = new ]
}
check one_package_installed_and_resource_replaces_read_only_live_file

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

no_argument_leaves_boot_entry_unset_when_loader_copy_fails() {
  mcs -out:/FFSDISK/WR50_LOADER/Peldetix.Loader.WR50.exe "$pkgdir/loader.cs" >/dev/null
  ln -s /nowhere/loader.exe /FFSDISK/WR50_LOADER/Peldetix.Loader.WR50.5.0.1.2.exe
  exe=$pkgdir/install.exe start
  has 'Could not Copy File' && ! grep -qs Launch50 /etc/mono/registry/LocalMachine/init/values.xml
}
check no_argument_leaves_boot_entry_unset_when_loader_copy_fails

no_argument_without_packages_starts_no_installer() {
  rm -f "$pkgdir"/*.cab
  exe=$pkgdir/install.exe start
  has 'No WR50.cab nor WR50Loader.cab File found !!' && ! has 'wceload:'
}
check no_argument_without_packages_starts_no_installer

wait_process_end_installs_deletes_flash_disk_package_and_restarts() {
  sleep 60 &
  local pid=$!
  touch "/FFSDISK/my pkg.cab"
  mkdir /FFSDISK/WR50_Firmware/VGA
  touch /FFSDISK/WR50_Firmware/VGA/ui.resources.dll.en
  start /waitprocessend "$pid" '\FFSDISK\my%20pkg.cab'
  wait "$pid"
  [ $? -eq 137 ] && has 'wceload: /noaskdest /delete 0 /noui /noUninstall \FFSDISK\my pkg.cab' &&
    [ "$(ls /FFSDISK/WR50_Firmware/VGA)" = ui.resources.dll ] && [ ! -e "/FFSDISK/my pkg.cab" ] &&
    has 'KernelIoControl 0x0101003C'
}
check wait_process_end_installs_deletes_flash_disk_package_and_restarts

wait_process_end_keeps_package_outside_flash_disk() {
  sleep 60 &
  touch "$pkgdir/b.cab"
  start /waitprocessend $! "$pkgdir/b.cab"
  has "wceload: /noaskdest /delete 0 /noui /noUninstall $pkgdir/b.cab" && [ -f "$pkgdir/b.cab" ] && ! has 'delete cab'
}
check wait_process_end_keeps_package_outside_flash_disk

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
