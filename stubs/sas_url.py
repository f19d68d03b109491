#!/usr/bin/env python3
"""Stand-in for the service that hands a user a container SAS URL: creates the named container on
the local Azurite (Azure Blob Storage emulator) and prints its URL with an account SAS.
Usage: python3 stubs/sas_url.py CONTAINER"""
import base64
import hashlib
import hmac
import sys
import urllib.error
import urllib.parse
import urllib.request
from datetime import datetime, timedelta, timezone

ACCOUNT = "devstoreaccount1"
# Azurite's published development account key.
KEY = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=="
VERSION = "2018-03-28"

expiry = (datetime.now(timezone.utc) + timedelta(days=1)).strftime("%Y-%m-%dT%H:%M:%SZ")
# Account, permissions, services, resource types, start, expiry, IP, protocol, version.
to_sign = "".join(f + "\n" for f in [ACCOUNT, "rwlac", "b", "co", "", expiry, "", "", VERSION])
signature = base64.b64encode(hmac.new(base64.b64decode(KEY), to_sign.encode(), hashlib.sha256).digest()).decode()
sas = urllib.parse.urlencode({"sv": VERSION, "ss": "b", "srt": "co", "sp": "rwlac", "se": expiry, "sig": signature})
url = f"http://127.0.0.1:10000/{ACCOUNT}/{sys.argv[1]}"
try:
    urllib.request.urlopen(urllib.request.Request(f"{url}?restype=container&{sas}", method="PUT"))
except urllib.error.HTTPError as e:
    if e.code != 409:  # 409: the container exists already
        raise
print(f"{url}?{sas}")
