#!/bin/sh
# Builds the Vosk stand-in (stubs/vosk/libvosk.so) on Debian's pocketsphinx.
# Needs: apt-get install -y gcc libpocketsphinx-dev pocketsphinx-en-us   (libsphinxbase-dev comes with it)
set -e
cd "$(dirname "$0")"
multiarch=$(gcc -dumpmachine)
gcc -shared -fPIC -O2 -Wall -o libvosk.so vosk_stub.c \
    -I/usr/include/pocketsphinx -I/usr/include/sphinxbase -I"/usr/include/$multiarch/sphinxbase" -lpocketsphinx -lsphinxbase
echo "built $(pwd)/libvosk.so"
