#!/bin/bash
# Headless export as the program is run: FMS.exe --export-record on a good and on a broken record
# file. Prints the number of checks passed; exits 1 at the first failure.
set -e
exe=$1 dir=$(mktemp -d)
fail(){ echo "export test failed: $1" >&2; exit 1; }
echo '{"Values":{"Surname":"ТЕСТОВ","Given":"ИВАН","Birth":"19.06.1977","Sex":"Мужской","DocNumber":"1234567"}}' > "$dir/good.json"
echo '{"Values":null}' > "$dir/broken.json"
xvfb-run -a mono "$exe" --export-record "$dir/good.json" "$dir/good.pdf" || fail "good record: exit code $?"
[ "$(pdfinfo "$dir/good.pdf" | awk '/^Pages:/{print $2}')" = 4 ] || fail "good record: no four-page PDF"
code=0; xvfb-run -a mono "$exe" --export-record "$dir/broken.json" "$dir/broken.pdf" || code=$?
[ "$code" = 1 ] && [ -s "$dir/broken.pdf.error.txt" ] && [ ! -e "$dir/broken.pdf" ] || fail "broken record: exit code $code"
echo 2
