"""Stand-in for Microsoft Graph /v1.0 (graph.microsoft.com), a small working replacement.

Serves the calls that the program makes on organization, applications, servicePrincipals, their
appRoleAssignments and oauth2PermissionGrants: list ($filter with eq and and, $search, 100 a
page), create and patch. What they write stays in the tenant. It checks what the service checks: an
access token that login.py issued, ConsistencyLevel for $search, an application's displayName, one
service principal an application, app roles that the resource defines, no assignment or grant twice.
"""
import json, uuid
from urllib.parse import urlencode


def error(status, code, message):
    return status, {"error": {"code": code, "message": message}}


def find(items, **fields):
    return [i for i in items if all(i.get(name) == value for name, value in fields.items())]


def condition(text):  # "name eq 'value' and name eq 'value'"
    return {clause.split(" ")[0]: clause.split(" ", 2)[2].strip("'") for clause in text.split(" and ")}


def refused(name, item, tenant):
    if name == "applications" and not item.get("displayName"):
        return "The displayName property is required."
    if name == "servicePrincipals":
        if not find(tenant["applications"], appId=item.get("appId")):
            return "The appId does not reference a valid application object."
        if find(tenant[name], appId=item["appId"]):
            return "The service principal already exists."
    if name == "appRoleAssignments":
        resource = find(tenant["servicePrincipals"], id=item.get("resourceId"))
        if not resource or item.get("appRoleId") not in [role["id"] for role in resource[0].get("appRoles", [])]:
            return "Permission being assigned was not found on application."
        if find(tenant[name], principalId=item.get("principalId"), resourceId=item["resourceId"], appRoleId=item["appRoleId"]):
            return "Permission being assigned already exists on the object."
    if name == "oauth2PermissionGrants" and find(tenant[name], clientId=item.get("clientId"), resourceId=item.get("resourceId")):
        return "Permission entry already exists."
    return None


def handle(method, path, query, headers, body, tenant):
    if headers.get("Authorization", "")[len("Bearer "):] not in tenant["tokens"]:
        return error(401, "InvalidAuthenticationToken", "Access token is empty or not valid.")
    parts, item = path.split("/")[2:], json.loads(body) if body else {}
    if parts == ["organization"]:
        return 200, {"value": tenant["organization"]}
    if len(parts) == 3 and parts[0] == "servicePrincipals" and parts[2] == "appRoleAssignments":
        parts, query["$filter"] = ["appRoleAssignments"], ["principalId eq '%s'" % parts[1]]
    name = parts[0]
    if name not in ("applications", "servicePrincipals", "appRoleAssignments", "oauth2PermissionGrants"):
        return error(400, "BadRequest", "Resource not found for the segment '%s'." % name)
    items = tenant[name]
    if len(parts) == 1 and method == "GET":
        found = find(items, **condition(query["$filter"][0])) if "$filter" in query else items
        if "$search" in query:
            if headers.get("ConsistencyLevel") != "eventual":
                return error(400, "Request_UnsupportedQuery", "Search requires the ConsistencyLevel header set to eventual.")
            field, _, term = query["$search"][0].strip('"').partition(":")
            found = [i for i in found if term.lower() in str(i.get(field, "")).lower()]
        start = int(query.pop("$skiptoken", ["0"])[0])
        page = {"value": found[start:start + 100]}
        if len(found) > start + 100:
            page["@odata.nextLink"] = "https://graph.microsoft.com%s?%s" % (path, urlencode(dict(query, **{"$skiptoken": start + 100}), doseq=True))
        return 200, page
    if len(parts) == 1 and method == "POST":
        problem = refused(name, item, tenant)
        if problem:
            return error(400, "Request_BadRequest", problem)
        item["id"] = str(uuid.uuid4())
        if name == "applications":
            item["appId"] = str(uuid.uuid4())
        if name == "servicePrincipals":
            item.update(displayName=find(tenant["applications"], appId=item["appId"])[0]["displayName"], appRoles=[], oauth2PermissionScopes=[])
        items.append(item)
        return 201, item
    found = find(items, id=parts[1])
    if not found or method != "PATCH":
        return error(404, "Request_ResourceNotFound", "Resource '%s' does not exist." % parts[1])
    found[0].update(item)
    return 204, None
