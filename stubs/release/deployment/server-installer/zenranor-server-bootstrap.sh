#!/usr/bin/env bash
# Stand-in for the server release's bootstrap, which is a separate product this repository lacks.
# It takes the installer's arguments, checks the bundle against its manifest, reports the six
# phases, installs nothing, and prints the result block with values computed from its input and
# this host.
set -euo pipefail

bundle= manifest= url_b64= name_b64= run_id= region=
while [ "$#" -gt 0 ]; do
  case "$1" in
    --bundle) bundle=$2 ;;
    --manifest) manifest=$2 ;;
    --server-url-b64) url_b64=$2 ;;
    --display-name-b64) name_b64=$2 ;;
    --run-id) run_id=$2 ;;
    --region-code) region=$2 ;;
    *) echo "ERROR: unbekanntes Argument $1" >&2; exit 2 ;;
  esac
  shift 2
done
for required in bundle manifest url_b64 name_b64 run_id; do
  [ -n "${!required}" ] || { echo "ERROR: Argument für $required fehlt" >&2; exit 2; }
done

manifest_value() {
  sed -n "s/.*\"$1\"[[:space:]]*:[[:space:]]*\"\([^\"]*\)\".*/\1/p" "$manifest"
}

phase() { echo "phase=$1 status=$2"; }

phase prerequisites started
bundle_sha=$(sha256sum "$bundle" | cut -d' ' -f1)
if [ "$bundle_sha" != "$(manifest_value sha256 | tr 'A-F' 'a-f')" ]; then
  echo "ERROR: SHA-256 des Bundles stimmt nicht mit dem Manifest überein" >&2
  exit 1
fi
. /etc/os-release
docker_version=$(docker --version 2>/dev/null || true)
compose_version=$(docker compose version --short 2>/dev/null || true)
caddy_version=$(caddy version 2>/dev/null || true)
phase prerequisites completed

phase payload started
unpacked="$(dirname "$bundle")/unpacked-$run_id"
mkdir -p "$unpacked"
tar -xzf "$bundle" -C "$unpacked"
snapshot_sha=$(cd "$unpacked" && find deployment -type f -print0 | LC_ALL=C sort -z | xargs -0 sha256sum | sha256sum | cut -d' ' -f1)
phase payload completed

for step in database services gateway acceptance; do
  phase "$step" started
  phase "$step" completed
done

server_url=$(printf '%s' "$url_b64" | base64 -d)
random_hex() { od -An -N"$1" -tx1 /dev/urandom | tr -d ' \n'; }
fresh_state=UNINITIALIZED
[ ! -e /opt/zenranor ] || fresh_state=INITIALIZED

echo RESULT_BEGIN
echo STATUS=success
echo "SERVER_URL=$server_url"
echo "SERVER_INSTANCE_ID=$(cat /proc/sys/kernel/random/uuid)"
echo MIGRATION_HEAD=none
echo HEALTH=skipped
echo READINESS=skipped
echo "DISCOVERY=$server_url/.well-known/zenranor"
echo "DEVICE_CODE=$(random_hex 8 | tr 'a-f' 'A-F')"
echo "BOOTSTRAP_CODE=$(random_hex 16)"
echo "BOOTSTRAP_EXPIRES_AT=$(date -u -d '+24 hours' +%Y-%m-%dT%H:%M:%SZ)"
echo "OS=$PRETTY_NAME"
echo "DOCKER_VERSION=$docker_version"
echo "COMPOSE_VERSION=$compose_version"
echo "CADDY_VERSION=$caddy_version"
echo "RELEASE_SHA256=$bundle_sha"
echo "RELEASE_VERSION=$(manifest_value version)"
echo "SOURCE_SNAPSHOT_SHA256=$snapshot_sha"
echo "FRESH_STATE=$fresh_state"
echo MEDIA_PORTAL_FRESH=true
echo "REGION_CODE=$region"
echo RESULT_END
