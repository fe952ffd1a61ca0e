#!/usr/bin/env bash
# Builds the native stand-ins into stubs/lib: libhidapi.so (the unit) and libkernel32.so (INI calls).
set -e
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -o lib/libhidapi.so hidapi.c -lm -lpthread
gcc -shared -fPIC -O2 -Wall -o lib/libkernel32.so kernel32.c
