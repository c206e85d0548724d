#!/usr/bin/env bash
# Starts the SharePoint web application's stand-in on WebHost, on 127.0.0.1:
#   bash build.sh && bash site/start.sh [port]          (port 8080 by default)
# The site is this folder: its web.config, bin/ (the root bin/), StructureMap.config, _layouts/ and _vti_bin/ (each part's Layouts/ and ISAPI/
# folders, SharePoint's TEMPLATE\LAYOUTS and ISAPI). Both answer under every web of the farm, as in SharePoint:
# http://127.0.0.1:8080/sites/demo/_layouts/WFHistoryViewer.aspx runs for the web /sites/demo.
# Forms/ and SitePages/ hold SharePoint's own pages that carry the product's controls and web parts: a library's view
# and edit form (<library>/Forms/AllItems.aspx, EditForm.aspx) and web part pages (SitePages/); they answer under every
# library and web in the same way.
# The farm is the file SHAREPOINT_FARM names; by default site/farm.xml, a copy of the stand-in's example farm.
set -euo pipefail
if [ -n "${SHAREPOINT_FARM:-}" ]; then export SHAREPOINT_FARM="$(realpath -m "$SHAREPOINT_FARM")"; fi
cd "$(dirname "$0")"
ln -sfn ../bin bin
# The web application's root holds StructureMap.config, as 008's activation timer job copies it there.
ln -sfn bin/StructureMap.config StructureMap.config
rm -rf _layouts _vti_bin
for pair in Layouts:_layouts ISAPI:_vti_bin; do
  from=${pair%%:*} to=${pair##*:}
  mkdir -p "$to"
  for part in ../[0-9][0-9][0-9]_*/"$from"; do
    [ -d "$part" ] || continue
    (cd "$part" && find . -type f) | while read -r f; do
      mkdir -p "$to/$(dirname "$f")"
      ln -sfn "$(realpath "$part/$f")" "$to/$f"
    done
  done
done
if [ -z "${SHAREPOINT_FARM:-}" ]; then
  [ -f farm.xml ] || cp ../stubs/Microsoft.SharePoint/farm.xml farm.xml
  export SHAREPOINT_FARM="$PWD/farm.xml"
fi
# The logon stand-in (libadvapi32.so, built by build.sh into bin/), found from the shadow-copied assemblies too.
export LD_LIBRARY_PATH="$PWD/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono bin/WebHost.exe --port "${1:-8080}" --root . --shared _layouts,_vti_bin,Forms,SitePages
