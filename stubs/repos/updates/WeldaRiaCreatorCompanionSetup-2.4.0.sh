#!/bin/sh
# Stands in for the update server's Creator Companion installer (started with /SILENT by POST /commands/update).
# It installs nothing; it only says what it would do. Tests never run it.
echo "Stand-in installer: would install WeldaRia Creator Companion 2.4.0 ($*)"
