# Starts the cloud stand-in in the background and points this shell's later commands at it.
# Source it from bash; CLOUD_PID is the stand-in's process.
cloud_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
CLOUD_RUN_DIR=$(mktemp -d)
# The installers folder is a copy, so a run can offer another version or a wrong hash.
export CLOUD_INSTALLERS_DIR="$CLOUD_RUN_DIR/installers"
cp -r "$cloud_dir/data/installers" "$CLOUD_INSTALLERS_DIR"
dotnet build "$cloud_dir/Cloud.csproj" -nologo -v q >/dev/null
dotnet "$cloud_dir/bin/Debug/net10.0/Cloud.dll" --CertFile "$CLOUD_RUN_DIR/cert.pem" \
    --Installers "$CLOUD_INSTALLERS_DIR" >"$CLOUD_RUN_DIR/cloud.log" 2>&1 &
CLOUD_PID=$!
export SSL_CERT_FILE="$CLOUD_RUN_DIR/cert.pem"
export GSLOCAL_URL_PREFIX=https://localhost:44327/
export GSLOCAL_BACKDOOR_AUTHORITY=https://localhost:44327/support
for _ in $(seq 1 60); do
    kill -0 "$CLOUD_PID" 2>/dev/null || { cat "$CLOUD_RUN_DIR/cloud.log"; return 1; }
    [ -f "$SSL_CERT_FILE" ] && curl -sf --cacert "$SSL_CERT_FILE" https://localhost:44327/info/ACME0001.json >/dev/null && break
    sleep 1
done
