/*
 * Stand-in for Windows' secur32.dll, so that the SSPI binding (SspiAuthentication) runs on Linux
 * under Mono. It exports the functions the binding calls, with the signatures of their Windows
 * namesakes (UTF-16 strings, SecHandle, SecBufferDesc, 32-bit ULONG), and does their work
 * through MIT Kerberos' GSSAPI. Packages: "Kerberos" (the krb5 mechanism), "NTLM" (needs the
 * gss-ntlmssp mechanism) and "Negotiate" (SPNEGO). A credential handle holds the gss_cred_id_t,
 * a context handle the gss_ctx_id_t; the second word of each points at the package.
 * Built by .ci/run into /usr/local/lib/libsecur32.so, the name Mono looks for in place of secur32.dll.
 */
#include <gssapi/gssapi.h>
#include <gssapi/gssapi_ext.h>
#include <krb5.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef int32_t SECURITY_STATUS;
typedef uint16_t WCHAR;

typedef struct { uintptr_t lower, upper; } SecHandle;
typedef struct { uint32_t cbBuffer, BufferType; void *pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion, cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct { uint32_t fCapabilities; uint16_t wVersion, wRPCID; uint32_t cbMaxToken; WCHAR *Name, *Comment; } SecPkgInfoW;
typedef struct { uint32_t cbMaxToken, cbMaxSignature, cbBlockSize, cbSecurityTrailer; } SecPkgContext_Sizes;
typedef struct { WCHAR *User; uint32_t UserLength; WCHAR *Domain; uint32_t DomainLength; WCHAR *Password; uint32_t PasswordLength; uint32_t Flags; } SEC_WINNT_AUTH_IDENTITY_W;

#define SEC_E_OK                         0
#define SEC_I_CONTINUE_NEEDED            0x00090312
#define SEC_E_INSUFFICIENT_MEMORY        ((SECURITY_STATUS)0x80090300)
#define SEC_E_INVALID_HANDLE             ((SECURITY_STATUS)0x80090301)
#define SEC_E_UNSUPPORTED_FUNCTION       ((SECURITY_STATUS)0x80090302)
#define SEC_E_TARGET_UNKNOWN             ((SECURITY_STATUS)0x80090303)
#define SEC_E_INTERNAL_ERROR             ((SECURITY_STATUS)0x80090304)
#define SEC_E_SECPKG_NOT_FOUND           ((SECURITY_STATUS)0x80090305)
#define SEC_E_INVALID_TOKEN              ((SECURITY_STATUS)0x80090308)
#define SEC_E_LOGON_DENIED               ((SECURITY_STATUS)0x8009030C)
#define SEC_E_NO_CREDENTIALS             ((SECURITY_STATUS)0x8009030E)
#define SEC_E_MESSAGE_ALTERED            ((SECURITY_STATUS)0x8009030F)
#define SEC_E_NO_AUTHENTICATING_AUTHORITY ((SECURITY_STATUS)0x80090311)
#define SEC_E_CONTEXT_EXPIRED            ((SECURITY_STATUS)0x80090317)
#define SEC_E_BUFFER_TOO_SMALL           ((SECURITY_STATUS)0x80090321)

#define SECBUFFER_DATA 1
#define SECBUFFER_TOKEN 2
#define SECBUFFER_ATTRMASK 0xF0000000u
#define SECPKG_ATTR_SIZES 0
#define SECPKG_CRED_INBOUND 1
#define SECPKG_CRED_OUTBOUND 2

/* ISC_REQ_* / ISC_RET_* bits and their GSSAPI flags */
static const uint32_t flag_map[][2] = {
	{ 0x00001, GSS_C_DELEG_FLAG }, { 0x00002, GSS_C_MUTUAL_FLAG }, { 0x00004, GSS_C_REPLAY_FLAG },
	{ 0x00008, GSS_C_SEQUENCE_FLAG }, { 0x00010, GSS_C_CONF_FLAG }, { 0x10000, GSS_C_INTEG_FLAG },
};

struct package { const char *name; gss_OID_desc oid; uint16_t rpcid; uint32_t max_token; };
static struct package packages[] = {
	{ "Kerberos", { 9, "\x2a\x86\x48\x86\xf7\x12\x01\x02\x02" }, 16, 48000 },
	{ "NTLM", { 10, "\x2b\x06\x01\x04\x01\x82\x37\x02\x02\x0a" }, 10, 2888 },
	{ "Negotiate", { 6, "\x2b\x06\x01\x05\x05\x02" }, 9, 48256 },
};

/* UTF-16 (length in characters, or -1 up to the terminator) to a malloc'ed UTF-8 string */
static char *utf8(const WCHAR *s, long length)
{
	if (s == NULL)
		return NULL;
	if (length < 0)
		for (length = 0; s[length] != 0; length++)
			;
	char *out = malloc(length * 3 + 1), *p = out;
	for (long i = 0; out != NULL && i < length; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) {
			*p++ = c;
		} else if (c < 0x800) {
			*p++ = 0xC0 | c >> 6;
			*p++ = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			*p++ = 0xE0 | c >> 12;
			*p++ = 0x80 | (c >> 6 & 0x3F);
			*p++ = 0x80 | (c & 0x3F);
		} else {
			*p++ = 0xF0 | c >> 18;
			*p++ = 0x80 | (c >> 12 & 0x3F);
			*p++ = 0x80 | (c >> 6 & 0x3F);
			*p++ = 0x80 | (c & 0x3F);
		}
	}
	if (out != NULL)
		*p = 0;
	return out;
}

static struct package *find_package(const WCHAR *name)
{
	char *text = utf8(name, -1);
	struct package *found = NULL;
	for (size_t i = 0; text != NULL && i < sizeof(packages) / sizeof(packages[0]); i++)
		if (strcasecmp(text, packages[i].name) == 0)
			found = &packages[i];
	free(text);
	return found;
}

/* The SEC_E status for a GSSAPI failure; Kerberos' own codes tell which one. */
static SECURITY_STATUS status_of(OM_uint32 major, OM_uint32 minor)
{
	switch ((krb5_error_code)minor) {
	case KRB5KDC_ERR_S_PRINCIPAL_UNKNOWN:
		return SEC_E_TARGET_UNKNOWN;
	case KRB5KDC_ERR_C_PRINCIPAL_UNKNOWN:
	case KRB5KDC_ERR_PREAUTH_FAILED:
	case KRB5KRB_AP_ERR_BAD_INTEGRITY:
		return SEC_E_LOGON_DENIED;
	case KRB5_KDC_UNREACH:
	case KRB5_REALM_UNKNOWN:
		return SEC_E_NO_AUTHENTICATING_AUTHORITY;
	case KRB5_FCC_NOFILE:
	case KRB5_CC_NOTFOUND:
		return SEC_E_NO_CREDENTIALS;
	}
	switch (GSS_ROUTINE_ERROR(major)) {
	case GSS_S_NO_CRED:
		return SEC_E_NO_CREDENTIALS;
	case GSS_S_BAD_NAME:
	case GSS_S_BAD_NAMETYPE:
		return SEC_E_TARGET_UNKNOWN;
	case GSS_S_BAD_MECH:
		return SEC_E_SECPKG_NOT_FOUND;
	case GSS_S_DEFECTIVE_TOKEN:
		return SEC_E_INVALID_TOKEN;
	case GSS_S_BAD_SIG:
		return SEC_E_MESSAGE_ALTERED;
	case GSS_S_NO_CONTEXT:
		return SEC_E_INVALID_HANDLE;
	case GSS_S_CREDENTIALS_EXPIRED:
	case GSS_S_CONTEXT_EXPIRED:
		return SEC_E_CONTEXT_EXPIRED;
	}
	return SEC_E_INTERNAL_ERROR;
}

/* seconds from now as a Windows TimeStamp (100 ns units since 1601) */
static void set_expiry(int64_t *expiry, OM_uint32 seconds)
{
	if (expiry != NULL)
		*expiry = seconds == GSS_C_INDEFINITE ? INT64_MAX : ((int64_t)time(NULL) + seconds) * 10000000 + 116444736000000000LL;
}

static SecBuffer *find_buffer(SecBufferDesc *desc, uint32_t type)
{
	for (uint32_t i = 0; desc != NULL && i < desc->cBuffers; i++)
		if ((desc->pBuffers[i].BufferType & ~SECBUFFER_ATTRMASK) == type)
			return &desc->pBuffers[i];
	return NULL;
}

SECURITY_STATUS QuerySecurityPackageInfoW(WCHAR *packageName, SecPkgInfoW **info)
{
	struct package *package = find_package(packageName);
	OM_uint32 minor;
	gss_OID_set mechs = GSS_C_NO_OID_SET;
	int present = 0;
	if (package == NULL || GSS_ERROR(gss_indicate_mechs(&minor, &mechs)))
		return SEC_E_SECPKG_NOT_FOUND;
	gss_test_oid_set_member(&minor, &package->oid, mechs, &present);
	gss_release_oid_set(&minor, &mechs);
	if (!present)
		return SEC_E_SECPKG_NOT_FOUND;

	/* one block that FreeContextBuffer frees: the structure, then the name in UTF-16 */
	size_t length = strlen(package->name);
	SecPkgInfoW *result = malloc(sizeof(SecPkgInfoW) + (length + 1) * sizeof(WCHAR));
	if (result == NULL)
		return SEC_E_INSUFFICIENT_MEMORY;
	result->fCapabilities = 0x1 | 0x2 | 0x10; /* integrity, privacy, connection */
	result->wVersion = 1;
	result->wRPCID = package->rpcid;
	result->cbMaxToken = package->max_token;
	result->Name = result->Comment = (WCHAR *)(result + 1);
	for (size_t i = 0; i <= length; i++)
		result->Name[i] = (unsigned char)package->name[i];
	*info = result;
	return SEC_E_OK;
}

SECURITY_STATUS FreeContextBuffer(void *buffer)
{
	free(buffer);
	return SEC_E_OK;
}

SECURITY_STATUS AcquireCredentialsHandleW(WCHAR *principal, WCHAR *packageName, uint32_t credentialUse,
	void *logonId, SEC_WINNT_AUTH_IDENTITY_W *authData, void *getKeyFn, void *getKeyArgument,
	SecHandle *credential, int64_t *expiry)
{
	struct package *package = find_package(packageName);
	if (package == NULL)
		return SEC_E_SECPKG_NOT_FOUND;
	if (credential == NULL)
		return SEC_E_INVALID_HANDLE;
	gss_cred_usage_t usage = credentialUse == (SECPKG_CRED_INBOUND | SECPKG_CRED_OUTBOUND) ? GSS_C_BOTH
		: credentialUse == SECPKG_CRED_INBOUND ? GSS_C_ACCEPT : GSS_C_INITIATE;
	gss_OID_set_desc mechs = { 1, &package->oid };
	gss_cred_id_t cred = GSS_C_NO_CREDENTIAL;
	OM_uint32 major, minor, seconds = 0;

	if (authData == NULL) {
		/* the user's own credentials: for Kerberos, the ticket in the default cache */
		major = gss_acquire_cred(&minor, GSS_C_NO_NAME, GSS_C_INDEFINITE, &mechs, usage, &cred, NULL, &seconds);
	} else {
		/* a user and password: user@DOMAIN, or the default realm's user without a domain */
		char *user = utf8(authData->User, authData->UserLength);
		char *domain = utf8(authData->Domain, authData->DomainLength);
		char *password = utf8(authData->Password, authData->PasswordLength);
		char *full = malloc((user ? strlen(user) : 0) + (domain ? strlen(domain) : 0) + 2);
		if (user == NULL || password == NULL || full == NULL) {
			major = GSS_S_FAILURE;
			minor = 0;
		} else {
			strcpy(full, user);
			if (domain != NULL && *domain != 0)
				strcat(strcat(full, "@"), domain);
			gss_buffer_desc text = { strlen(full), full }, secret = { strlen(password), password };
			gss_name_t name = GSS_C_NO_NAME;
			major = gss_import_name(&minor, &text, GSS_C_NT_USER_NAME, &name);
			if (!GSS_ERROR(major))
				major = gss_acquire_cred_with_password(&minor, name, &secret, GSS_C_INDEFINITE, &mechs, usage, &cred, NULL, &seconds);
			OM_uint32 failure = minor;
			gss_release_name(&minor, &name);
			minor = failure;
			/* GSSAPI drops the mechanism's reason here: the user or the password was refused */
			if (GSS_ROUTINE_ERROR(major) == GSS_S_NO_CRED && minor == 0) {
				major = GSS_S_FAILURE;
				minor = (OM_uint32)KRB5KDC_ERR_PREAUTH_FAILED;
			}
			memset(password, 0, strlen(password));
		}
		free(user);
		free(domain);
		free(password);
		free(full);
	}
	if (GSS_ERROR(major))
		return status_of(major, minor);
	credential->lower = (uintptr_t)cred;
	credential->upper = (uintptr_t)package;
	set_expiry(expiry, seconds);
	return SEC_E_OK;
}

SECURITY_STATUS InitializeSecurityContextW(SecHandle *credential, SecHandle *context, WCHAR *targetName,
	uint32_t contextReq, uint32_t reserved1, uint32_t targetDataRep, SecBufferDesc *input,
	uint32_t reserved2, SecHandle *newContext, SecBufferDesc *output, uint32_t *contextAttr, int64_t *expiry)
{
	if (credential == NULL || credential->upper == 0 || newContext == NULL)
		return SEC_E_INVALID_HANDLE;
	struct package *package = (struct package *)credential->upper;
	gss_ctx_id_t ctx = context != NULL ? (gss_ctx_id_t)context->lower : GSS_C_NO_CONTEXT;
	OM_uint32 major, minor, flags = 0, retFlags = 0, seconds = 0;
	for (size_t i = 0; i < sizeof(flag_map) / sizeof(flag_map[0]); i++)
		if (contextReq & flag_map[i][0])
			flags |= flag_map[i][1];

	/* a service principal name "service/host" is the host-based service "service@host" */
	char *target = utf8(targetName, -1);
	if (target == NULL)
		return SEC_E_TARGET_UNKNOWN;
	char *slash = strchr(target, '/');
	if (slash != NULL)
		*slash = '@';
	gss_buffer_desc text = { strlen(target), target };
	gss_name_t name = GSS_C_NO_NAME;
	major = gss_import_name(&minor, &text, slash != NULL ? GSS_C_NT_HOSTBASED_SERVICE : GSS_C_NO_OID, &name);
	free(target);
	if (GSS_ERROR(major))
		return status_of(major, minor);

	SecBuffer *in = find_buffer(input, SECBUFFER_TOKEN);
	gss_buffer_desc inToken = { in != NULL ? in->cbBuffer : 0, in != NULL ? in->pvBuffer : NULL };
	gss_buffer_desc outToken = GSS_C_EMPTY_BUFFER;
	major = gss_init_sec_context(&minor, (gss_cred_id_t)credential->lower, &ctx, name, &package->oid, flags, 0,
		GSS_C_NO_CHANNEL_BINDINGS, &inToken, NULL, &outToken, &retFlags, &seconds);
	OM_uint32 failure = minor;
	gss_release_name(&minor, &name);

	/* the context, or none where GSSAPI dropped it on failure */
	newContext->lower = (uintptr_t)ctx;
	newContext->upper = ctx != GSS_C_NO_CONTEXT ? (uintptr_t)package : 0;
	if (GSS_ERROR(major)) {
		gss_release_buffer(&minor, &outToken);
		return status_of(major, failure);
	}

	SecBuffer *out = find_buffer(output, SECBUFFER_TOKEN);
	if (outToken.length > 0 && (out == NULL || out->cbBuffer < outToken.length)) {
		gss_release_buffer(&minor, &outToken);
		return SEC_E_BUFFER_TOO_SMALL;
	}
	if (out != NULL) {
		if (outToken.length > 0)
			memcpy(out->pvBuffer, outToken.value, outToken.length);
		out->cbBuffer = outToken.length;
	}
	gss_release_buffer(&minor, &outToken);

	if (contextAttr != NULL) {
		*contextAttr = 0;
		for (size_t i = 0; i < sizeof(flag_map) / sizeof(flag_map[0]); i++)
			if (retFlags & flag_map[i][1])
				*contextAttr |= flag_map[i][0];
	}
	set_expiry(expiry, seconds);
	return major == GSS_S_CONTINUE_NEEDED ? SEC_I_CONTINUE_NEEDED : SEC_E_OK;
}

SECURITY_STATUS QueryContextAttributesW(SecHandle *context, uint32_t attribute, void *buffer)
{
	if (context == NULL || context->lower == 0)
		return SEC_E_INVALID_HANDLE;
	if (attribute != SECPKG_ATTR_SIZES)
		return SEC_E_UNSUPPORTED_FUNCTION;
	SecPkgContext_Sizes *sizes = buffer;
	gss_ctx_id_t ctx = (gss_ctx_id_t)context->lower;
	OM_uint32 major, minor, signedMax, sealedMax;
	const OM_uint32 probe = 65536;

	/* what a wrap adds to a message: without encryption an upper bound of a signature, with it the trailer */
	major = gss_wrap_size_limit(&minor, ctx, 0, GSS_C_QOP_DEFAULT, probe, &signedMax);
	if (!GSS_ERROR(major))
		major = gss_wrap_size_limit(&minor, ctx, 1, GSS_C_QOP_DEFAULT, probe, &sealedMax);
	if (GSS_ERROR(major))
		return status_of(major, minor);
	sizes->cbMaxToken = ((struct package *)context->upper)->max_token;
	sizes->cbMaxSignature = probe - signedMax;
	sizes->cbBlockSize = 1;
	sizes->cbSecurityTrailer = probe - sealedMax;
	return SEC_E_OK;
}

SECURITY_STATUS MakeSignature(SecHandle *context, uint32_t qualityOfProtection, SecBufferDesc *message, uint32_t sequenceNumber)
{
	if (context == NULL || context->lower == 0)
		return SEC_E_INVALID_HANDLE;
	SecBuffer *data = find_buffer(message, SECBUFFER_DATA);
	SecBuffer *token = find_buffer(message, SECBUFFER_TOKEN);
	if (data == NULL || token == NULL)
		return SEC_E_INVALID_TOKEN;
	gss_buffer_desc text = { data->cbBuffer, data->pvBuffer }, mic = GSS_C_EMPTY_BUFFER;
	OM_uint32 minor, major = gss_get_mic(&minor, (gss_ctx_id_t)context->lower, GSS_C_QOP_DEFAULT, &text, &mic);
	if (GSS_ERROR(major))
		return status_of(major, minor);
	SECURITY_STATUS status = SEC_E_OK;
	if (mic.length > token->cbBuffer) {
		status = SEC_E_BUFFER_TOO_SMALL;
	} else {
		memcpy(token->pvBuffer, mic.value, mic.length);
		token->cbBuffer = mic.length;
	}
	gss_release_buffer(&minor, &mic);
	return status;
}

SECURITY_STATUS DeleteSecurityContext(SecHandle *context)
{
	if (context == NULL || context->lower == 0)
		return SEC_E_INVALID_HANDLE;
	OM_uint32 minor;
	gss_ctx_id_t ctx = (gss_ctx_id_t)context->lower;
	OM_uint32 major = gss_delete_sec_context(&minor, &ctx, GSS_C_NO_BUFFER);
	context->lower = context->upper = 0;
	return GSS_ERROR(major) ? status_of(major, minor) : SEC_E_OK;
}

SECURITY_STATUS FreeCredentialsHandle(SecHandle *credential)
{
	if (credential == NULL || credential->upper == 0)
		return SEC_E_INVALID_HANDLE;
	OM_uint32 minor;
	gss_cred_id_t cred = (gss_cred_id_t)credential->lower;
	OM_uint32 major = gss_release_cred(&minor, &cred);
	credential->lower = credential->upper = 0;
	return GSS_ERROR(major) ? status_of(major, minor) : SEC_E_OK;
}
