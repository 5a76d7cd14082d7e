#!/bin/sh
# Stand-in installer (see ../README.txt). Usage: install.sh <package id> <version>
# Records the version where the package's detection rule reads it:
# HKLM\SOFTWARE\Evritra\SampleUpdates\<id>, value Version, written in the file layout of
# Mono's emulated registry (a Windows installer would run: reg add <key> /v Version /d <version>).
d="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/evritra/sampleupdates/$(echo "$1" | tr 'A-Z' 'a-z')"
mkdir -p "$d" && printf '<values>\n<value name="Version"\ntype="string">%s</value>\n</values>\n' "$2" > "$d/values.xml"
