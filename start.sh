#!/bin/bash
# Builds the site, then starts the report-server stand-in on a fresh copy of its seed, the site under
# fastcgi-mono-server4 and nginx in front of it; stops them all when it ends (Ctrl-C).
cd "$(dirname "$0")" && mkdir -p run || exit 1
dotnet build src -nologo -v q && dotnet build stubs/ReportServer -nologo -v q || exit 1
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
dotnet stubs/ReportServer/bin/Debug/net10.0/ReportServer.dll run/ReportServer.db stubs/ReportServer/seed.sql &
fastcgi-mono-server4 /applications=/:$PWD/src/ /socket=tcp:127.0.0.1:9000 &
nginx -p $PWD/run/ -c $PWD/nginx.conf -e stderr &
echo "Sample report: http://127.0.0.1:8080/Default.aspx?report_url=http%3A%2F%2F127.0.0.1%3A8081%2FReportServer%2FPages%2FReportViewer.aspx%3F%2FSales%2FOrders%26Year%3D2024"
wait
