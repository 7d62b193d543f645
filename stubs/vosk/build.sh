#!/bin/sh
# Builds the Vosk stand-in (stubs/vosk/libvosk.so) on Debian's pocketsphinx.
# Needs: apt-get install -y gcc pkg-config libpocketsphinx-dev libsphinxbase-dev pocketsphinx-en-us
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libvosk.so vosk_stub.c $(pkg-config --cflags --libs pocketsphinx sphinxbase)
echo "built $(pwd)/libvosk.so"
