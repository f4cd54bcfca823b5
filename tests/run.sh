#!/usr/bin/env bash
# Serves a small site with ./start.sh once for each case of settings, fetches the page with curl
# and checks its rows and messages.
here=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
passed=0 failed=0

check() { # name, then a command that must succeed
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
row() { grep -q "file-name\">$1<.*>$2</span></td><td class=\"file-type\"" "$tmp/page"; }
listed() { grep -q "file-name\">$1<" "$tmp/page"; }

fetch() { # the web.config's appSettings, then the port (80)
    local port=${2:-80}
    rm -rf "$tmp/site"; mkdir -p "$tmp/site/sub/deep"; cd "$tmp/site"
    echo public > public.txt; echo a > sub/a.txt; echo b > sub/deep/b.txt; echo log > skip.log
    echo "<configuration><appSettings>$1</appSettings></configuration>" > web.config
    PORT=$port "$here/start.sh" "$tmp/site" > "$tmp/start.log" 2>&1 &
    local pid=$!
    for _ in $(seq 120); do curl -sf -o /dev/null http://localhost:$port/public.txt && break; sleep 1; done
    curl -s -m 300 http://localhost:$port/sitecore/admin/SecurityCheck.aspx | sed 's#</tr>#&\n#g' > "$tmp/page"
    kill $pid; wait $pid
}
ignore() { echo "<add key=\"SecurityCheck.IgnoreFiles\" value=\"$1\" />"; }

fetch "$(ignore .log)"
check "public file shows Access" row public.txt Access
check "web.config shows Secure" row web.config Secure
check "file one folder down is listed at its level" grep -q 'dirlevel-1.*file-name">a.txt<' "$tmp/page"
check "file two folders down is not listed" eval '! listed b.txt'
check "ignored extension is not listed" eval '! listed skip.log'
check "no request times out" eval '! grep -q Timeout "$tmp/page"'
check "end message counts the Access files" grep -q 'about <b>80%</b> .* remaining <b>4 files</b>' "$tmp/page"

fetch "$(ignore .log,.txt,.dll)"
check "nothing open congratulates" grep -q 'There are no unsecured files, congratulations!' "$tmp/page"

fetch "$(ignore .log)<add key=\"SecurityCheck.DirectoryLimiter\" value=\"3\" />" 8080
check "on port 8080 the files are requested at that port" grep -q 'href="http://localhost:8080/public.txt".*>Access</span>' "$tmp/page"
check "DirectoryLimiter 3 lists the file two folders down" row b.txt Access
check "the page does not request itself" eval '! listed SecurityCheck.aspx'
check "the page answers" grep -q 'remaining <b>' "$tmp/page"

fetch "$(ignore .log)<add key=\"SecurityCheck.RequestTimeout\" value=\"1\" />"
check "RequestTimeout 1 shows Timeout rows" row public.txt Timeout
check "timeouts bring the notice" grep -q 'Notice! There are a lot' "$tmp/page"

rm -rf "$tmp"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
