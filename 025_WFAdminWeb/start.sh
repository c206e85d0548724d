#!/usr/bin/env bash
# Starts WFAdminWeb on WebHost (the stand-in for xsp4), on 127.0.0.1:
#   bash build.sh && bash 025_WFAdminWeb/start.sh [port]          (port 8080 by default)
# The site is this folder (Web.config, Global.asax, Views/, App_GlobalResources/, App_Data/); bin/ is the root bin/.
# The farm is the file SHAREPOINT_FARM names; by default farm.xml, a copy of App_Data/farm.xml (Central Administration,
# where the site runs, and a web application with the workflow).
set -euo pipefail
if [ -n "${SHAREPOINT_FARM:-}" ]; then export SHAREPOINT_FARM="$(realpath -m "$SHAREPOINT_FARM")"; fi
cd "$(dirname "$0")"
ln -sfn ../bin bin
# The site's root holds StructureMap.config, as 008's activation timer job copies it there.
ln -sfn bin/StructureMap.config StructureMap.config
if [ -z "${SHAREPOINT_FARM:-}" ]; then
  [ -f farm.xml ] || cp App_Data/farm.xml farm.xml
  export SHAREPOINT_FARM="$PWD/farm.xml"
fi
# The logon stand-in (libadvapi32.so, built by build.sh into bin/), found from the shadow-copied assemblies too.
export LD_LIBRARY_PATH="$PWD/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono bin/WebHost.exe --port "${1:-8080}" --root .
