#!/bin/bash
# End-to-end tests of Base/SysConfig/menuIcon.aspx: starts the site and posts its form as a browser does.
cd "$(dirname "$0")/.."
./start.sh > /tmp/menuIcon-site.log 2>&1 &
trap 'kill $!' EXIT
page=http://127.0.0.1:8080/Base/SysConfig/menuIcon.aspx
icons=http://127.0.0.1:8080/Base/imageUpload/images/menuIcon
for i in {1..60}; do curl -sf $page > /dev/null && break; sleep 2; done
passed=0 failed=0
check() # name, text, expected text
{
    if grep -qF "$3" <<< "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
upload() # menuID, file name, content type, size
{
    form=$(curl -s "$page?menuID=$1")
    field() { sed -n "s/.*id=\"$1\" value=\"\([^\"]*\)\".*/\1/p" <<< "$form"; }
    head -c $4 /dev/urandom > /tmp/$2
    curl -s "$page?menuID=$1" --form-string __VIEWSTATE=$(field __VIEWSTATE) --form-string Button1=上传 \
        --form-string __EVENTVALIDATION=$(field __EVENTVALIDATION) -F "FileUpload1=@/tmp/$2;type=$3"
}
id=$RANDOM
answer=$(upload $id a.png image/png 100)
check "upload alerts success" "$answer" "上传成功！"
check "upload shows the image" "$answer" "src=\"/Base/imageUpload/images/menuIcon/${id}a.png\""
curl -s $icons/${id}a.png | cmp -s - /tmp/a.png
check "the image serves the upload" $? 0
check "view shows the stored icon" "$(curl -s "$page?menuID=$id")" "menuIcon/${id}a.png\""
upload $id b.png image/png 100 > /dev/null
check "second upload replaces the row" "$(curl -s "$page?menuID=$id")" "menuIcon/${id}b.png\""
check "text file is refused" "$(upload $id a.txt text/plain 100)" "文件格式不正确！"
check "text file typed as an image is refused" "$(upload $id a.txt image/png 100)" "文件格式不正确！"
check "too large a file is refused" "$(upload $id big.png image/png 10240001)" "文件大小不能超过1M"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
