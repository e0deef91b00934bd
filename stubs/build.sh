#!/usr/bin/env bash
# Builds the stand-ins into stubs/bin, which git ignores: a Femtet folder with Femtet.exe,
# ParametricIF.dll and FemtetMacro.dll; libuser32.so and libkernel32.so; and a Mono registry
# (MONO_REGISTRY_PATH=stubs/bin/registry) whose TypeLib key names that FemtetMacro.dll.
set -euo pipefail
cd "$(dirname "$0")"
femtet="$PWD/bin/Femtet"
mkdir -p "$femtet"
gcc -Wall -o "$femtet/Femtet.exe" Femtet.c
gcc -Wall -shared -fPIC -o "$femtet/ParametricIF.dll" ParametricIF.c
mcs -nologo -target:library -out:"$femtet/FemtetMacro.dll" FemtetMacro.cs
gcc -Wall -shared -fPIC -o bin/libuser32.so win32.c -ldl
cp bin/libuser32.so bin/libkernel32.so
key='bin/registry/ClassesRoot/typelib/{7d1a10d9-22ce-4ede-80fb-26a1e307d9fa}/1.0/0/win64'
mkdir -p "$key"
printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$femtet/FemtetMacro.dll" > "$key/values.xml"
