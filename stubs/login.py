"""Stand-in for Microsoft's sign-in service (login.microsoftonline.com), a plain one, not rebuilt.

Answers what MSAL calls: instance discovery, the device code, the token (device_code,
authorization_code) and the authorize page for response_mode=form_post. A device code is approved
APPROVED_AFTER seconds after it is issued; until then the token answers authorization_pending.
Every access token it issues is kept in the tenant, where graph.py checks it.
"""
import base64, json, secrets, time
from html import escape
from urllib.parse import parse_qs

APPROVED_AFTER = 7  # longer than the 5 s heartbeat of GetTokenFromAzureADD
device_codes, authorization_codes = {}, set()


def encode(claims):
    return base64.urlsafe_b64encode(json.dumps(claims).encode()).decode().rstrip("=")


def handle(method, path, query, headers, body, tenant):
    tenant_id, user = tenant["organization"][0]["id"], tenant["users"][0]
    form = {name: values[0] for name, values in parse_qs(body.decode()).items()}
    if path.endswith("/discovery/instance"):
        host = "login.microsoftonline.com"
        return 200, {"tenant_discovery_endpoint": "https://%s/%s/v2.0/.well-known/openid-configuration" % (host, tenant_id),
                     "metadata": [{"preferred_network": host, "preferred_cache": host, "aliases": [host]}]}
    if path.endswith("/oauth2/v2.0/devicecode"):
        device_code, user_code = secrets.token_urlsafe(32), secrets.token_hex(4).upper()
        device_codes[device_code] = time.time()
        return 200, {"device_code": device_code, "user_code": user_code, "verification_uri": "https://microsoft.com/devicelogin",
                     "expires_in": 900, "interval": 1, "message": "Code: " + user_code}
    if path.endswith("/oauth2/v2.0/authorize"):
        code = secrets.token_urlsafe(32)
        authorization_codes.add(code)
        fields = "".join('<input type="hidden" name="%s" value="%s">' % (name, escape(value))
                         for name, value in (("code", code), ("state", query.get("state", [""])[0])))
        return 200, '<html><body onload="document.forms[0].submit()"><form method="POST" action="%s">%s</form></body></html>' % (
            escape(query["redirect_uri"][0]), fields)
    if not path.endswith("/oauth2/v2.0/token"):
        return 404, {"error": "invalid_request", "error_description": "Invalid request."}
    grant = form.get("grant_type")
    if grant == "device_code":
        issued = device_codes.get(form.get("device_code"))
        if issued is None:
            return 400, {"error": "expired_token", "error_description": "Expired token."}
        if time.time() - issued < APPROVED_AFTER:
            return 400, {"error": "authorization_pending", "error_description": "Authorization pending."}
        del device_codes[form["device_code"]]
    elif grant != "authorization_code" or form.get("code") not in authorization_codes:
        return 400, {"error": "invalid_grant", "error_description": "Invalid grant."}
    else:
        authorization_codes.discard(form["code"])
    access_token, now = secrets.token_urlsafe(32), int(time.time())
    tenant["tokens"].append(access_token)
    claims = {"aud": form.get("client_id"), "iss": "https://login.microsoftonline.com/%s/v2.0" % tenant_id, "iat": now, "nbf": now,
              "exp": now + 3600, "tid": tenant_id, "oid": user["id"], "sub": user["id"], "name": user["displayName"],
              "preferred_username": user["userPrincipalName"], "ver": "2.0"}
    return 200, {"token_type": "Bearer", "scope": form.get("scope", ""), "expires_in": 3600, "ext_expires_in": 3600,
                 "access_token": access_token, "refresh_token": secrets.token_urlsafe(32),
                 "id_token": encode({"alg": "none", "typ": "JWT"}) + "." + encode(claims) + ".",
                 "client_info": encode({"uid": user["id"], "utid": tenant_id})}
