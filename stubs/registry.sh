#!/usr/bin/env bash
# Stand-in for what a Windows machine's registry holds and the program reads: the installed WebView2
# runtime's version (as its installer writes it) and the machine's MachineGuid (from /etc/machine-id).
# Writes them into Mono's machine registry: $MONO_REGISTRY_PATH, or /etc/mono/registry.
set -euo pipefail
root="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft"
value() { mkdir -p "$1"; printf '<values>\n<value name="%s" type="string">%s</value>\n</values>\n' "$2" "$3" > "$1/values.xml"; }
value "$root/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}" pv "${WEBVIEW2_VERSION:-155.0.4283.45}"
id="$(tr -d '\n' < /etc/machine-id)"
value "$root/cryptography" MachineGuid "${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
