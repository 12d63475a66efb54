#!/usr/bin/env bash
# Stand-in host start: prepares this machine as the Windows host the programs expect.
# - the host state folder WINDOWS_HOST_DIR (default <temp>/windows-host, as stubs/WindowsHost/HostState.cs),
#   with the sample directory stubs/WindowsHost/directory.json when it has none;
# - the service control manager's map: services/Pelrevio.json and services/PelrevioUpdater.json
#   pointing at the built programs (build/Pelrevio/pelrevio.exe, build/Pelrevio/Updater/GarbeVioUpdater.exe);
# - the registry values APIProvider.HostOS reads (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion);
# - the second domain controller's and the vault's development host names in /etc/hosts;
# - the vault stand-in.
# Run it from anywhere (as root, for /etc/hosts and Mono's HKLM); the programs then need the same
# WINDOWS_HOST_DIR and MONO_IOMAP=all.
set -euo pipefail

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
tmp="${TMPDIR:-/tmp}"
export WINDOWS_HOST_DIR="${WINDOWS_HOST_DIR:-${tmp%/}/windows-host}"
export MONO_IOMAP=all

mkdir -p "$WINDOWS_HOST_DIR/services"
[ -f "$WINDOWS_HOST_DIR/directory.json" ] || cp "$root/stubs/WindowsHost/directory.json" "$WINDOWS_HOST_DIR/directory.json"

# One file per service (written again when it names another exe), in the form stubs/WindowsHost/ServiceProcess/ServiceMap.cs reads (ServiceRecord).
register() {
    local file="$WINDOWS_HOST_DIR/services/$1.json"
    grep -qF "\"$2\"" "$file" 2>/dev/null || printf '{"Name":"%s","PathName":"%s","StartMode":"Automatic","StartName":"LocalSystem","StartPassword":null,"ProcessId":0,"State":"Stopped","Commands":[]}\n' "$1" "$2" > "$file"
}
register Pelrevio "$root/build/Pelrevio/pelrevio.exe"
register PelrevioUpdater "$root/build/Pelrevio/Updater/GarbeVioUpdater.exe"

# Mono keeps HKLM under /etc/mono/registry.
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows Server 2019 Standard");
           Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "1809");' >/dev/null

# The domain's names: this machine is its first controller, and the second controller answers on
# another loopback address of this machine.
host_line() {
    grep -qi "[[:space:]]$2\([[:space:]]\|$\)" /etc/hosts || echo "$1 $2" >> /etc/hosts || echo "start-host: could not add $2 to /etc/hosts" >&2
}
host_line 127.0.0.1 "$(hostname).example.local"
host_line 127.0.0.1 dc1.example.local
host_line 127.0.0.2 dc2.example.local
# The vault's development host (APIProvider.GetDataCenters) is this machine too.
host_line 127.0.0.1 devserver.example

# The vault stand-in on 127.0.0.1 (the seed's datacenter port 8081) and on the development host's
# devserver.example:81; its state is seeded when missing.
vault="$root/stubs/VaultApi/bin/Debug/net48/VaultApi.exe"
if [ -f "$vault" ] && ! pgrep -f "VaultApi.exe ${VAULT_PORT:-8081}" >/dev/null; then
    mkdir -p "$WINDOWS_HOST_DIR/vault"
    nohup mono "$vault" "${VAULT_PORT:-8081}" "$WINDOWS_HOST_DIR/vault/state.json" devserver.example:81 > "$WINDOWS_HOST_DIR/vault/vault.log" 2>&1 &
fi

echo "WINDOWS_HOST_DIR=$WINDOWS_HOST_DIR"
