#!/bin/bash
# The tests: starts all (start.sh), asks Default.aspx through nginx, checks the page and the catalog.
cd "$(dirname "$0")" && mkdir -p run || exit 1
bash start.sh > run/start.log 2>&1 &
trap 'kill $!' EXIT
for i in $(seq 300); do curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && break; sleep 1; done
pass=0 fail=0
t() { if eval "$2"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; fi; }
view() { o=$(curl -sG http://127.0.0.1:8080/Default.aspx --data-urlencode "report_url=http://${h:-127.0.0.1}:8081/ReportServer/Pages/ReportViewer.aspx?$1" ${2:+--data-urlencode report_data_source=$2}); }
has() { grep -q "$1" <<<"$o"; }
red() { has "<span id=\"Label1\" style=\"color:Red;\">$1" && ! has 'id="ReportViewer1"'; }
sql() { sqlite3 run/ReportServer.db "SELECT $1 FROM Catalog WHERE Path = '$2'"; }

view '/Sales/Orders&Year=2024&rs:Command=Render'
t view 'has "<p>Year = 2024</p>" && has "<span id=\"Label1\"></span>"'
view '/Sales/Customers&Region=North%2BWest' west
t "RDCE setup" 'has "<p>RDCE_Report_Data_Source = west</p><p>Region = North+West</p>" && sql Parameter /Sales/Customers | grep -A2 "<Name>RDCE_Report_Data_Source" | grep -q "<UsedInQuery>True"'
t redirect 'has "Dataset Regions on data source WEST</p><p>Dataset Customers on data source Sales</p>"'
view '/Sales/Customers&Region=North' east
t "RDCE found on the next visit" 'has "RDCE_Report_Data_Source = east" && [ $(sql Content /Sales/Customers | grep -c "Name=\"RDCE_Report_Data_Source\"") = 1 ]'
view '/Sales/Nope&Year=2024'
t "unknown report" 'red "The item &#39;/Sales/Nope&#39; cannot be found"'
h=localhost view '/Sales/Orders&Year=2024'
t "other server" 'red "report_url is not on the report server"'
o=$(curl -s http://127.0.0.1:8080/Default.aspx)
t "no report_url" 'red "Object reference"'
view /Sales/Orders
t "viewer error" 'red "The &#39;Year&#39; parameter is missing a value"'
view /Sales/Summary west
t "parameter list after DataSets" 'has "<p>RDCE_Report_Data_Source = west</p>" && sql Content /Sales/Summary | grep -A1 "</DataSets>" | grep -q "<ReportParameters>"'
echo "$pass passed, $fail failed"
[ $fail = 0 ]
