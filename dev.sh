#!/bin/bash
# Developer commands: "bash dev.sh test" installs what is missing, builds and runs the tests;
# "bash dev.sh start [server options]" also starts the stand-in download server and the setup.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

install_missing() {
    local packages="mono-runtime libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil
        libmono-system-net-http4.0-cil mono-devel
        ca-certificates-mono xvfb xauth fonts-wqy-microhei gcc libc6-dev openssl"
    local missing=""
    for package in $packages; do dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"; done
    if [ -n "$missing" ]; then
        local sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
        $sudo apt-get update -qq && $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $missing
    fi
    command -v dotnet >/dev/null || { echo "dotnet SDK is needed to build" >&2; exit 1; }
}

# Runs a command under a virtual display when there is no display.
display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }

run_tests() {
    dotnet build tests/SKDesk.Setup.Tests.csproj -nologo -v q
    local packages; packages=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
    # Tests get their own home, so their cache, log and shortcuts stay out of the user's.
    local home; home=$(mktemp -d)
    HOME="$home" XDG_DATA_HOME="$home/.local/share" XDG_CONFIG_HOME="$home/.config" \
        display mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
        tests/bin/Debug/net48/SKDesk.Setup.Tests.dll -noshadow
}

trust_standin_server() {
    local run="$root/stubs/run"; mkdir -p "$run"
    if [ ! -f "$run/server.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SKDesk stand-in CA" \
            -keyout "$run/ca-key.pem" -out "$run/ca.pem" 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -subj "/CN=downloads.example" \
            -keyout "$run/server-key.pem" -out "$run/server.csr" 2>/dev/null
        printf 'subjectAltName=DNS:downloads.example\nextendedKeyUsage=serverAuth\n' > "$run/server.ext"
        openssl x509 -req -in "$run/server.csr" -CA "$run/ca.pem" -CAkey "$run/ca-key.pem" -CAcreateserial \
            -days 825 -extfile "$run/server.ext" -out "$run/server.pem" 2>/dev/null
    fi
    local sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
    if ! cmp -s "$run/ca.pem" /usr/local/share/ca-certificates/skdesk-standin-ca.crt; then
        $sudo cp "$run/ca.pem" /usr/local/share/ca-certificates/skdesk-standin-ca.crt
        $sudo update-ca-certificates >/dev/null
        $sudo cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
    fi
    grep -q "downloads\.example" /etc/hosts || echo "127.0.0.1 downloads.example" | $sudo tee -a /etc/hosts >/dev/null
}

case "${1:-}" in
    test)
        install_missing
        run_tests ;;
    start)
        shift
        install_missing
        dotnet build src/SKDesk.Setup.csproj -nologo -v q
        dotnet build stubs/server/StandInServer.csproj -nologo -v q
        trust_standin_server
        dotnet stubs/server/bin/Debug/net10.0/StandInServer.dll --cert stubs/run/server.pem \
            --key stubs/run/server-key.pem "$@" > stubs/run/server.log 2>&1 &
        server=$!
        trap 'kill $server 2>/dev/null' EXIT
        sleep 3
        PATH="$root/stubs/bin:$PATH" display mono src/bin/Debug/net48/SKDesk.Setup.exe ;;
    *)
        echo "usage: bash dev.sh test | bash dev.sh start [--fail-manifest] [--slow] [port ...]" >&2; exit 2 ;;
esac
