#!/usr/bin/env bash
# Builds everything, starts the stand-ins (stubs/DeemServices), then the agent with the native
# stand-in (stubs/native) and its sample events. Every path lies in one work folder (default: work/
# at the root, or the first argument). Ctrl+C stops the agent, then the stand-ins.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mkdir -p "${1:-$root/work}" && cd "${1:-$root/work}" && pwd)
port=${DEEM_PORT:-5443}

dotnet build "$root/EvteToDeem.slnx" -nologo -v quiet
rm -f "$work/cert.pem"
# In a session of their own, so that Ctrl+C reaches the agent alone; they stop when it has stopped.
setsid dotnet "$root/stubs/DeemServices/bin/Debug/net10.0/DeemServices.dll" --work "$work" --port "$port" &
services=$!
trap 'kill $services 2>/dev/null; wait $services 2>/dev/null || true' EXIT
for _ in $(seq 100); do [ -f "$work/cert.pem" ] && [ -S "$work/hub.sock" ] && break; sleep 0.2; done

echo "Analytics output (one JSON line per event): $work/events.jsonl"
cd "$work"
SSL_CERT_FILE="$work/cert.pem" DEEM_NATIVE_EVENTS="${DEEM_NATIVE_EVENTS:-$root/stubs/native/sample-events.txt}" \
dotnet "$root/EvteToDeemMacOS/bin/Debug/net10.0/EvteTo.Deem.MacOS.dll" \
  --NativeCacheOptions:Path="$work/cache" \
  --DataStoreOptions:Path="$work/store" \
  --MixedModeOptions:DeemTlmConfPath="$work/tlm/deemTlm.conf" \
  --DeemDisablementOptions:InstallConfigPath="$work/install.plist" \
  --DeemDisablementOptions:LocalConfigPath="$work/local.plist" \
  --DeemDisablementOptions:MonitorFrequencyInSeconds=5 \
  --UdsCommunicationSettings:SocketPath="$work/hub.sock" \
  --IntelligenceOptions:SendFrequencyInSeconds=10 \
  --IntelligenceOptions:FastSendFrequencyInSeconds=5 || true
