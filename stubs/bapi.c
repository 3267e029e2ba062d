/*
 * Stand-in for bapi.dll, the outside native messaging and security library that BapiWrapper
 * wraps; that library can't be had here. This file does its work with OpenSSL's libcrypto and
 * zlib, and keeps the servers the library talks to in folders on disk:
 *  - the messaging server is the folder given to bapiConnect as location: each user's mailbox is a
 *    subfolder named after the user, holding the messages as <n>.msg;
 *  - the directory server is the folder given to bapiConnectLDAP: partners' certificates lie in it
 *    as <certName>.pem, the authorities' under ca/.
 * Sign-in is not rebuilt: no password or PIN is checked against a server.
 * MIME type codes: 0 application/octet-stream (any extension not below), 1 text/plain (.txt),
 * 2 application/xml (.xml), 3 application/pdf (.pdf), 4, 5 and 6 application/pkcs7-mime with
 * smime-type signed-data, enveloped-data and compressed-data.
 * Build: gcc -shared -fPIC -o libbapi.so bapi.c -lcrypto -lz
 */
#include <dirent.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/x509v3.h>
#include <zlib.h>

#define BAPI_OK 0
#define BAPI_ERR_ARGUMENT -1
#define BAPI_ERR_FILE -2
#define BAPI_ERR_STATE -3
#define BAPI_ERR_FORMAT -4
#define BAPI_ERR_CRYPTO -5
#define BAPI_MAX_PATH 260
#define MAX_LEN_ERROR_TEXT (1024 + 1)
#define MAX_LEN_SUBJECT (260 + 1)
#define MAX_CONNECTIONS 16

static const struct { const char *content_type, *extension; } mime_types[] = {
    { "application/octet-stream", "" },
    { "text/plain", ".txt" },
    { "application/xml", ".xml" },
    { "application/pdf", ".pdf" },
    { "application/pkcs7-mime; smime-type=signed-data", NULL },
    { "application/pkcs7-mime; smime-type=enveloped-data", NULL },
    { "application/pkcs7-mime; smime-type=compressed-data", NULL },
};
#define MIME_TYPE_COUNT ((int)(sizeof mime_types / sizeof mime_types[0]))

enum { CONNECTION_FREE, CONNECTION_MESSAGING, CONNECTION_DIRECTORY };
static struct connection {
    int kind;
    char name[256], folder[1024], user[256];
} connections[MAX_CONNECTIONS];

static int last_code;
static char last_message[1024];
static FILE *log_file;

/* Records the message of a failure and returns its code. */
static int fail(int code, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_message, sizeof last_message, format, args);
    va_end(args);
    return code;
}

static void log_call(const char *function, int code)
{
    if (!log_file)
        return;
    if (code == BAPI_OK)
        fprintf(log_file, "%s %d\n", function, code);
    else
        fprintf(log_file, "%s %d %s\n", function, code, last_message);
    fflush(log_file);
}

/* Every exported function ends here: the status is recorded for bapiGetLastErrorCode and logged. */
static int finish(const char *function, int code)
{
    last_code = code;
    log_call(function, code);
    return code;
}

static const char *crypto_error(void)
{
    const char *reason = ERR_reason_error_string(ERR_peek_last_error());
    ERR_clear_error();
    return reason ? reason : "crypto failure";
}

static const char *base_name(const char *path)
{
    const char *slash = strrchr(path, '/'), *backslash = strrchr(path, '\\');
    if (backslash > slash)
        slash = backslash;
    return slash ? slash + 1 : path;
}

static int is_folder(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int read_file(const char *path, char **data, long *size)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return fail(BAPI_ERR_FILE, "cannot open %s", path);
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    rewind(f);
    *data = malloc(*size + 1);
    (*data)[fread(*data, 1, *size, f)] = 0;
    fclose(f);
    return BAPI_OK;
}

/* Writes data to path, after the header that bapiAddMIMEheader writes unless type is -1. */
static int write_document(const char *path, int type, const char *attrib, const char *data, long size)
{
    FILE *f = fopen(path, "wb");
    if (!f)
        return fail(BAPI_ERR_FILE, "cannot write %s", path);
    if (type >= 0)
        fprintf(f, "MIME-Version: 1.0\r\nContent-Type: %s\r\n"
                   "Content-Disposition: attachment; filename=\"%s\"\r\n\r\n",
                mime_types[type].content_type, attrib);
    fwrite(data, 1, size, f);
    fclose(f);
    return BAPI_OK;
}

/* Offset of the body after the header's empty line, or -1 when data holds no such header. */
static long body_offset(const char *data, long size)
{
    const char *p = data, *end = data + size, *newline;
    while (p < end && *p != '\n' && *p != '\r') {
        if (!(newline = memchr(p, '\n', end - p)))
            return -1;
        p = newline + 1;
    }
    if (p == data || p >= end)
        return -1;
    if (*p == '\n')
        return p + 1 - data;
    return p + 1 < end && p[1] == '\n' ? p + 2 - data : -1;
}

static long mime_body_offset(const char *data, long size)
{
    return strncmp(data, "MIME-Version:", 13) == 0 ? body_offset(data, size) : -1;
}

/* Where the data of a file written by write_document starts: after its MIME header, if any. */
static long payload_offset(const char *data, long size)
{
    long body = mime_body_offset(data, size);
    return body < 0 ? 0 : body;
}

/* Copies one line of text, without its line end, cut to fit and null-terminated. */
static void copy_line(char *target, size_t target_size, const char *text)
{
    size_t length = strcspn(text, "\r\n");
    if (length >= target_size)
        length = target_size - 1;
    memcpy(target, text, length);
    target[length] = 0;
}

/* Finds "name: value" among the header lines before body and copies the value. */
static int header_value(const char *data, long body, const char *name, char *value, size_t size)
{
    size_t length = strlen(name);
    const char *line = data;
    while (line < data + body) {
        if (strncasecmp(line, name, length) == 0 && line[length] == ':') {
            line += length + 1;
            copy_line(value, size, line + strspn(line, " \t"));
            return 1;
        }
        line += strcspn(line, "\n") + 1;
    }
    return 0;
}

static void reset(void)
{
    if (log_file)
        fclose(log_file);
    log_file = NULL;
    memset(connections, 0, sizeof connections);
    last_code = BAPI_OK;
    last_message[0] = 0;
}

int bapiInit(void)
{
    reset();
    return finish(__func__, BAPI_OK);
}

int bapiEnd(void)
{
    reset();
    return finish(__func__, BAPI_OK);
}

int bapiOpenLogFile(const char *fileName)
{
    FILE *f = fopen(fileName, "a");
    if (!f)
        return finish(__func__, fail(BAPI_ERR_FILE, "cannot open log file %s", fileName));
    if (log_file)
        fclose(log_file);
    log_file = f;
    return finish(__func__, BAPI_OK);
}

int bapiCloseLogFile(void)
{
    if (!log_file)
        return finish(__func__, fail(BAPI_ERR_STATE, "no log file is open"));
    finish(__func__, BAPI_OK);
    fclose(log_file);
    log_file = NULL;
    return BAPI_OK;
}

/* The two error queries are logged but leave the recorded status as it is, since they report it. */
int bapiGetLastErrorCode(void)
{
    log_call(__func__, BAPI_OK);
    return last_code;
}

int bapiGetLastErrorMessage(char *ptr, int maxSize)
{
    if (maxSize > 0)
        snprintf(ptr, maxSize, "%s", last_message);
    log_call(__func__, BAPI_OK);
    return BAPI_OK;
}

int bapiGetMIMEtype(const char *FileName, int *MIMEtype, char *fileNameAttrib)
{
    const char *name = base_name(FileName), *dot = strrchr(name, '.');
    FILE *f = fopen(FileName, "rb");
    int type = 3;
    *MIMEtype = 0;
    fileNameAttrib[0] = 0;
    if (!f)
        return finish(__func__, fail(BAPI_ERR_FILE, "%s does not exist", FileName));
    fclose(f);
    while (type > 0 && !(dot && strcasecmp(dot, mime_types[type].extension) == 0))
        type--;
    *MIMEtype = type;
    snprintf(fileNameAttrib, BAPI_MAX_PATH, "%s", name);
    return finish(__func__, BAPI_OK);
}

int bapiAddMIMEheader(const char *bodyFilename, const char *FileName, int MIMEtype,
                      const char *fileNameAttrib)
{
    char *body = NULL;
    long size;
    int rc = MIMEtype >= 0 && MIMEtype < MIME_TYPE_COUNT
                 ? read_file(bodyFilename, &body, &size)
                 : fail(BAPI_ERR_ARGUMENT, "unknown MIME type code %d", MIMEtype);
    if (rc == BAPI_OK)
        rc = write_document(FileName, MIMEtype, fileNameAttrib, body, size);
    free(body);
    return finish(__func__, rc);
}

int bapiRemoveMIMEheader(const char *FileName, const char *bodyFilename)
{
    char *data = NULL;
    long size, body;
    int rc = read_file(FileName, &data, &size);
    if (rc == BAPI_OK && (body = mime_body_offset(data, size)) < 0)
        rc = fail(BAPI_ERR_FORMAT, "%s has no MIME header", FileName);
    if (rc == BAPI_OK)
        rc = write_document(bodyFilename, -1, NULL, data + body, size - body);
    free(data);
    return finish(__func__, rc);
}

/* Fills the block that BapiNativeMethods.ReadMimeErrorInfo lays out: class, type, text, subject. */
int bapiReadMIMEerrorInfo(void *MimeError, const char *FileName)
{
    char *block = MimeError, *data = NULL, value[32];
    int numbers[2] = { 0, 0 };
    long size, body = -1;
    int rc = read_file(FileName, &data, &size);
    block[8] = block[8 + MAX_LEN_ERROR_TEXT] = 0;
    if (rc == BAPI_OK && ((body = body_offset(data, size)) < 0 ||
                          !header_value(data, body, "X-Error-Class", value, sizeof value)))
        rc = fail(BAPI_ERR_FORMAT, "%s holds no error report", FileName);
    if (rc == BAPI_OK) {
        numbers[0] = atoi(value);
        if (header_value(data, body, "X-Error-Type", value, sizeof value))
            numbers[1] = atoi(value);
        header_value(data, body, "Subject", block + 8 + MAX_LEN_ERROR_TEXT, MAX_LEN_SUBJECT);
        copy_line(block + 8, MAX_LEN_ERROR_TEXT, data + body);
    }
    memcpy(block, numbers, sizeof numbers);
    free(data);
    return finish(__func__, rc);
}

static struct connection *find_connection(const char *name)
{
    int i;
    for (i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i].kind != CONNECTION_FREE && strcmp(connections[i].name, name) == 0)
            return &connections[i];
    return NULL;
}

static int open_connection(const char *name, int kind, const char *folder, const char *user)
{
    struct connection *c = NULL;
    int i;
    if (find_connection(name))
        return fail(BAPI_ERR_STATE, "connection %s is already in use", name);
    for (i = 0; i < MAX_CONNECTIONS && !c; i++)
        if (connections[i].kind == CONNECTION_FREE)
            c = &connections[i];
    if (!c)
        return fail(BAPI_ERR_STATE, "too many open connections");
    c->kind = kind;
    snprintf(c->name, sizeof c->name, "%s", name);
    snprintf(c->folder, sizeof c->folder, "%s", folder);
    snprintf(c->user, sizeof c->user, "%s", user);
    return BAPI_OK;
}

static int connected(const char *name, int kind, struct connection **c)
{
    *c = find_connection(name);
    if (!*c || (*c)->kind != kind)
        return fail(BAPI_ERR_STATE, "%s is not connected", name);
    return BAPI_OK;
}

static int close_connection(const char *name, int kind)
{
    struct connection *c;
    int rc = connected(name, kind, &c);
    if (rc == BAPI_OK)
        c->kind = CONNECTION_FREE;
    return rc;
}

static int highest_message(const char *box)
{
    DIR *dir = opendir(box);
    struct dirent *entry;
    char end[8];
    int n, highest = 0;
    while (dir && (entry = readdir(dir)))
        if (sscanf(entry->d_name, "%d%7s", &n, end) == 2 && strcmp(end, ".msg") == 0 && n > highest)
            highest = n;
    if (dir)
        closedir(dir);
    return highest;
}

static void message_path(char *path, size_t size, const struct connection *c, int id)
{
    snprintf(path, size, "%s/%s/%d.msg", c->folder, c->user, id);
}

int bapiConnect(const char *connectName, int protocol, const char *location, int timeout,
                const char *userName, const char *password)
{
    char box[2048];
    snprintf(box, sizeof box, "%s/%s", location, userName);
    if (!is_folder(box))
        return finish(__func__, fail(BAPI_ERR_ARGUMENT, "%s has no mailbox at %s", userName, location));
    return finish(__func__, open_connection(connectName, CONNECTION_MESSAGING, location, userName));
}

int bapiDisconnect(const char *connectName)
{
    return finish(__func__, close_connection(connectName, CONNECTION_MESSAGING));
}

int bapiDeleteMessage(const char *connectName, int messageID)
{
    struct connection *c;
    char path[2048];
    int rc = connected(connectName, CONNECTION_MESSAGING, &c);
    if (rc == BAPI_OK) {
        message_path(path, sizeof path, c, messageID);
        if (remove(path) != 0)
            rc = fail(BAPI_ERR_ARGUMENT, "no message %d for %s", messageID, c->user);
    }
    return finish(__func__, rc);
}

int bapiSendMessage(const char *connectName, const char *attachment, const char *recipient,
                    const char *from, const char *Subject, const char *mhiFilename)
{
    struct connection *c;
    char *body = NULL, *extra = NULL, *line, box[2048], path[2100];
    long size, extra_size;
    FILE *f;
    int rc = connected(connectName, CONNECTION_MESSAGING, &c), known;
    if (rc == BAPI_OK)
        rc = read_file(attachment, &body, &size);
    if (rc == BAPI_OK && mhiFilename && *mhiFilename)
        rc = read_file(mhiFilename, &extra, &extra_size);
    if (rc == BAPI_OK) {
        /* An unknown recipient gets nothing; the sender's own mailbox gets an error report. */
        snprintf(box, sizeof box, "%s/%s", c->folder, recipient);
        if (!(known = is_folder(box)))
            snprintf(box, sizeof box, "%s/%s", c->folder, c->user);
        snprintf(path, sizeof path, "%s/%d.msg", box, highest_message(box) + 1);
        if (!(f = fopen(path, "wb")))
            rc = fail(BAPI_ERR_FILE, "cannot write %s", path);
        else if (known) {
            fprintf(f, "From: %s\r\nTo: %s\r\nSubject: %s\r\nAttachment: %s\r\n", from, recipient,
                    Subject, base_name(attachment));
            for (line = extra; line && *line; line += strspn(line, "\r\n"))
                if (*line != '\r' && *line != '\n') {
                    size_t length = strcspn(line, "\r\n");
                    fprintf(f, "%.*s\r\n", (int)length, line);
                    line += length;
                }
            fputs("\r\n", f);
            fwrite(body, 1, size, f);
        } else
            fprintf(f, "From: server\r\nTo: %s\r\nSubject: %s\r\nX-Error-Class: 1\r\n"
                       "X-Error-Type: 1\r\n\r\nUnknown recipient %s\r\n",
                    c->user, Subject, recipient);
        if (f)
            fclose(f);
    }
    free(body);
    free(extra);
    return finish(__func__, rc);
}

int bapiReceiveList(const char *connectName, const char *listFilename)
{
    struct connection *c;
    char path[2048], *data, from[256], subject[MAX_LEN_SUBJECT];
    long size, body;
    int id, highest;
    FILE *list = NULL;
    int rc = connected(connectName, CONNECTION_MESSAGING, &c);
    if (rc == BAPI_OK && !(list = fopen(listFilename, "w")))
        rc = fail(BAPI_ERR_FILE, "cannot write %s", listFilename);
    if (rc == BAPI_OK) {
        snprintf(path, sizeof path, "%s/%s", c->folder, c->user);
        highest = highest_message(path);
        for (id = 1; id <= highest; id++) {
            message_path(path, sizeof path, c, id);
            /* A deleted number is a gap in the mailbox, not a failure to record. */
            if (access(path, R_OK) != 0 || read_file(path, &data, &size) != BAPI_OK)
                continue;
            body = body_offset(data, size);
            from[0] = subject[0] = 0;
            header_value(data, body, "From", from, sizeof from);
            header_value(data, body, "Subject", subject, sizeof subject);
            fprintf(list, "%d\t%s\t%s\n", id, from, subject);
            free(data);
        }
    }
    if (list)
        fclose(list);
    return finish(__func__, rc);
}

int bapiReceiveMessage(const char *connectName, int messageID, const char *listFilename,
                       int deleteMessage, const char *outDir, int extractAttachments)
{
    struct connection *c;
    char path[2048], target[2048], name[BAPI_MAX_PATH], *data = NULL;
    long size, body;
    FILE *list = NULL;
    int rc = connected(connectName, CONNECTION_MESSAGING, &c);
    if (rc == BAPI_OK) {
        message_path(path, sizeof path, c, messageID);
        if (read_file(path, &data, &size) != BAPI_OK)
            rc = fail(BAPI_ERR_ARGUMENT, "no message %d for %s", messageID, c->user);
        else if (!(list = fopen(listFilename, "w")))
            rc = fail(BAPI_ERR_FILE, "cannot write %s", listFilename);
    }
    if (rc == BAPI_OK) {
        snprintf(target, sizeof target, "%s/%d.msg", outDir, messageID);
        if ((rc = write_document(target, -1, NULL, data, size)) == BAPI_OK)
            fprintf(list, "%s\n", target);
        body = body_offset(data, size);
        if (rc == BAPI_OK && extractAttachments && body >= 0 &&
            header_value(data, body, "Attachment", name, sizeof name)) {
            snprintf(target, sizeof target, "%s/%s", outDir, base_name(name));
            if ((rc = write_document(target, -1, NULL, data + body, size - body)) == BAPI_OK)
                fprintf(list, "%s\n", target);
        }
        if (rc == BAPI_OK && deleteMessage)
            remove(path);
    }
    if (list)
        fclose(list);
    free(data);
    return finish(__func__, rc);
}

/* Reads a certificate, PEM or DER; in a keyset the PEM reader skips the key. */
static X509 *read_certificate(const char *path)
{
    X509 *cert = NULL;
    BIO *bio = BIO_new_file(path, "rb");
    if (bio && !(cert = PEM_read_bio_X509(bio, NULL, NULL, NULL)) && BIO_reset(bio) == 0)
        cert = d2i_X509_bio(bio, NULL);
    BIO_free(bio);
    ERR_clear_error();
    return cert;
}

/* A keyset is one PEM file: the private key encrypted with the password, then its certificate. */
static int open_keyset(const char *path, const char *password, EVP_PKEY **key, X509 **cert)
{
    BIO *bio = BIO_new_file(path, "rb");
    *key = NULL;
    if (cert)
        *cert = NULL;
    if (!bio)
        return fail(BAPI_ERR_FILE, "cannot open keyset %s", path);
    *key = PEM_read_bio_PrivateKey(bio, NULL, NULL, (void *)password);
    BIO_free(bio);
    if (!*key)
        return fail(BAPI_ERR_CRYPTO, "cannot open the key in %s: %s", path, crypto_error());
    if (cert)
        *cert = read_certificate(path);
    return BAPI_OK;
}

static int write_keyset(const char *path, const char *password, EVP_PKEY *key, X509 *cert)
{
    BIO *bio = BIO_new_file(path, "wb");
    int ok = bio && PEM_write_bio_PKCS8PrivateKey(bio, key, EVP_aes_256_cbc(), NULL, 0, NULL,
                                                  (void *)password) &&
             (!cert || PEM_write_bio_X509(bio, cert));
    BIO_free(bio);
    return ok ? BAPI_OK : fail(BAPI_ERR_FILE, "cannot write keyset %s: %s", path, crypto_error());
}

int bapiGenerateSecurityUser(const char *keyFilename, const char *password, int algoId,
                             int keyLength)
{
    EVP_PKEY *key = NULL;
    int rc = BAPI_OK;
    if (algoId != 1)
        rc = fail(BAPI_ERR_ARGUMENT, "unknown key algorithm %d", algoId);
    else if (keyLength <= 0 || !(key = EVP_RSA_gen((unsigned int)keyLength)))
        rc = fail(BAPI_ERR_CRYPTO, "cannot generate a %d-bit RSA key: %s", keyLength, crypto_error());
    else
        rc = write_keyset(keyFilename, password, key, NULL);
    EVP_PKEY_free(key);
    return finish(__func__, rc);
}

/* Adds the comma-separated attribute=value pairs of text to name. */
static int parse_subject(X509_NAME *name, const char *text)
{
    char copy[1024], *pair, *rest, *equals;
    snprintf(copy, sizeof copy, "%s", text);
    for (pair = strtok_r(copy, ",", &rest); pair; pair = strtok_r(NULL, ",", &rest)) {
        pair += strspn(pair, " ");
        if (!(equals = strchr(pair, '=')))
            return 0;
        *equals = 0;
        if (!X509_NAME_add_entry_by_txt(name, pair, MBSTRING_UTF8, (unsigned char *)equals + 1,
                                        -1, -1, 0))
            return 0;
    }
    return X509_NAME_entry_count(name) > 0;
}

/* keyUsage holds the key usage bits as OpenSSL numbers them: 0x80 digitalSignature, ... */
static int add_key_usage(X509_REQ *request, int keyUsage)
{
    unsigned char bits[2] = { keyUsage & 0xff, (keyUsage >> 8) & 0xff };
    ASN1_BIT_STRING *usage = ASN1_BIT_STRING_new();
    STACK_OF(X509_EXTENSION) *extensions = NULL;
    int ok = ASN1_BIT_STRING_set(usage, bits, bits[1] ? 2 : 1) &&
             X509V3_add1_i2d(&extensions, NID_key_usage, usage, 1, 0) &&
             X509_REQ_add_extensions(request, extensions);
    sk_X509_EXTENSION_pop_free(extensions, X509_EXTENSION_free);
    ASN1_BIT_STRING_free(usage);
    return ok;
}

int bapiGenerateCertificateRequest(const char *keyFilename, const char *password,
                                   const char *requestFilename, const char *certInfoStr,
                                   int keyUsage)
{
    EVP_PKEY *key;
    X509_REQ *request = X509_REQ_new();
    BIO *out = NULL;
    int rc = open_keyset(keyFilename, password, &key, NULL);
    if (rc == BAPI_OK && !parse_subject(X509_REQ_get_subject_name(request), certInfoStr))
        rc = fail(BAPI_ERR_ARGUMENT, "malformed certificate subject %s", certInfoStr);
    if (rc == BAPI_OK && ((keyUsage && !add_key_usage(request, keyUsage)) ||
                          !X509_REQ_set_version(request, 0) || !X509_REQ_set_pubkey(request, key) ||
                          !X509_REQ_sign(request, key, EVP_sha256())))
        rc = fail(BAPI_ERR_CRYPTO, "cannot make the request: %s", crypto_error());
    if (rc == BAPI_OK && (!(out = BIO_new_file(requestFilename, "wb")) ||
                          !PEM_write_bio_X509_REQ(out, request)))
        rc = fail(BAPI_ERR_FILE, "cannot write %s", requestFilename);
    BIO_free(out);
    X509_REQ_free(request);
    EVP_PKEY_free(key);
    return finish(__func__, rc);
}

int bapiImportCertificate(const char *keyFilename, const char *password, const char *certFilename)
{
    EVP_PKEY *key;
    X509 *cert = NULL;
    int rc = open_keyset(keyFilename, password, &key, NULL);
    if (rc == BAPI_OK && !(cert = read_certificate(certFilename)))
        rc = fail(BAPI_ERR_FORMAT, "%s holds no certificate", certFilename);
    if (rc == BAPI_OK && X509_check_private_key(cert, key) != 1)
        rc = fail(BAPI_ERR_CRYPTO, "the certificate in %s does not belong to the key in %s",
                  certFilename, keyFilename);
    if (rc == BAPI_OK)
        rc = write_keyset(keyFilename, password, key, cert);
    X509_free(cert);
    EVP_PKEY_free(key);
    return finish(__func__, rc);
}

int bapiShowSecurityUser(const char *keysetName, const char *infoFilename, const char *password)
{
    EVP_PKEY *key;
    X509 *cert;
    BIO *out = NULL;
    int rc = open_keyset(keysetName, password, &key, &cert);
    if (rc == BAPI_OK && !(out = BIO_new_file(infoFilename, "w")))
        rc = fail(BAPI_ERR_FILE, "cannot write %s", infoFilename);
    if (rc == BAPI_OK) {
        BIO_printf(out, "Key algorithm: %s\nKey bits: %d\n", EVP_PKEY_get0_type_name(key),
                   EVP_PKEY_get_bits(key));
        if (cert) {
            BIO_puts(out, "Subject: ");
            X509_NAME_print_ex(out, X509_get_subject_name(cert), 0, XN_FLAG_ONELINE);
            BIO_puts(out, "\nIssuer: ");
            X509_NAME_print_ex(out, X509_get_issuer_name(cert), 0, XN_FLAG_ONELINE);
            BIO_puts(out, "\nSerial number: ");
            i2a_ASN1_INTEGER(out, X509_get0_serialNumber(cert));
            BIO_puts(out, "\nNot before: ");
            ASN1_TIME_print(out, X509_get0_notBefore(cert));
            BIO_puts(out, "\nNot after: ");
            ASN1_TIME_print(out, X509_get0_notAfter(cert));
            BIO_puts(out, "\n");
        }
    }
    BIO_free(out);
    X509_free(cert);
    EVP_PKEY_free(key);
    return finish(__func__, rc);
}

static X509_CRL *read_crl(const char *path)
{
    X509_CRL *crl = NULL;
    BIO *bio = BIO_new_file(path, "rb");
    if (bio && !(crl = PEM_read_bio_X509_CRL(bio, NULL, NULL, NULL)) && BIO_reset(bio) == 0)
        crl = d2i_X509_CRL_bio(bio, NULL);
    BIO_free(bio);
    ERR_clear_error();
    return crl;
}

int bapiCheckUserCertificate(const char *keysetName, const char *caCertFilename,
                             const char *password, const char *crlFilename)
{
    EVP_PKEY *key;
    X509 *cert, *ca = NULL;
    X509_CRL *crl = NULL;
    X509_STORE *store = X509_STORE_new();
    X509_STORE_CTX *context = X509_STORE_CTX_new();
    int rc = open_keyset(keysetName, password, &key, &cert);
    if (rc == BAPI_OK && !cert)
        rc = fail(BAPI_ERR_STATE, "%s holds no certificate", keysetName);
    if (rc == BAPI_OK && !(ca = read_certificate(caCertFilename)))
        rc = fail(BAPI_ERR_FORMAT, "%s holds no certificate", caCertFilename);
    if (rc == BAPI_OK && crlFilename && *crlFilename && !(crl = read_crl(crlFilename)))
        rc = fail(BAPI_ERR_FORMAT, "%s holds no revocation list", crlFilename);
    if (rc == BAPI_OK) {
        X509_STORE_add_cert(store, ca);
        if (crl) {
            X509_STORE_add_crl(store, crl);
            X509_STORE_set_flags(store, X509_V_FLAG_CRL_CHECK);
        }
        if (!X509_STORE_CTX_init(context, store, cert, NULL) || X509_verify_cert(context) != 1)
            rc = fail(BAPI_ERR_CRYPTO, "the certificate in %s does not verify: %s", keysetName,
                      X509_verify_cert_error_string(X509_STORE_CTX_get_error(context)));
    }
    X509_STORE_CTX_free(context);
    X509_STORE_free(store);
    X509_CRL_free(crl);
    X509_free(ca);
    X509_free(cert);
    EVP_PKEY_free(key);
    return finish(__func__, rc);
}

int bapiCompressDocument(const char *document, int compID, const char *compressedDoc,
                         const char *fileNameAttrib)
{
    char *data = NULL;
    unsigned char *packed = NULL;
    long size;
    uLongf packed_size;
    int rc = compID == 1 ? read_file(document, &data, &size)
                         : fail(BAPI_ERR_ARGUMENT, "unknown compression %d", compID);
    if (rc == BAPI_OK) {
        packed = malloc(packed_size = compressBound(size));
        if (compress2(packed, &packed_size, (Bytef *)data, size, Z_BEST_COMPRESSION) != Z_OK)
            rc = fail(BAPI_ERR_FORMAT, "cannot compress %s", document);
        else
            rc = write_document(compressedDoc, 6, fileNameAttrib, (char *)packed, packed_size);
    }
    free(packed);
    free(data);
    return finish(__func__, rc);
}

int bapiUncompressDocument(const char *compressedDoc, const char *document)
{
    char *data = NULL;
    unsigned char *out = NULL;
    long size, body, capacity;
    z_stream stream;
    int z = Z_DATA_ERROR, rc = read_file(compressedDoc, &data, &size);
    if (rc == BAPI_OK) {
        body = payload_offset(data, size);
        memset(&stream, 0, sizeof stream);
        out = malloc(capacity = 4 * (size - body) + 64);
        stream.next_in = (Bytef *)data + body;
        stream.avail_in = size - body;
        if (inflateInit(&stream) == Z_OK) {
            do {
                if ((long)stream.total_out == capacity)
                    out = realloc(out, capacity *= 2);
                stream.next_out = out + stream.total_out;
                stream.avail_out = capacity - stream.total_out;
            } while ((z = inflate(&stream, Z_NO_FLUSH)) == Z_OK);
            inflateEnd(&stream);
        }
        rc = z == Z_STREAM_END ? write_document(document, -1, NULL, (char *)out, stream.total_out)
                               : fail(BAPI_ERR_FORMAT, "%s holds no compressed data", compressedDoc);
    }
    free(out);
    free(data);
    return finish(__func__, rc);
}

/* Writes what the memory BIO out holds to path, as write_document does. */
static int write_output(const char *path, int type, const char *attrib, BIO *out)
{
    char *bytes;
    long size = BIO_get_mem_data(out, &bytes);
    return write_document(path, type, attrib, bytes, size);
}

/* Writes cms as DER after the header of the given MIME type; a NULL cms is the failure before. */
static int write_cms(const char *path, int type, const char *attrib, CMS_ContentInfo *cms)
{
    BIO *der = BIO_new(BIO_s_mem());
    int rc = cms && i2d_CMS_bio(der, cms) ? write_output(path, type, attrib, der)
                                          : fail(BAPI_ERR_CRYPTO, "CMS failed: %s", crypto_error());
    BIO_free(der);
    CMS_ContentInfo_free(cms);
    return rc;
}

/* Reads the CMS data of a file that write_cms wrote, with or without its MIME header. */
static int read_cms(const char *path, CMS_ContentInfo **cms)
{
    char *data = NULL;
    long size, body;
    BIO *der;
    int rc = read_file(path, &data, &size);
    *cms = NULL;
    if (rc == BAPI_OK) {
        body = payload_offset(data, size);
        der = BIO_new_mem_buf(data + body, size - body);
        if (!(*cms = d2i_CMS_bio(der, NULL)))
            rc = fail(BAPI_ERR_FORMAT, "%s holds no CMS data: %s", path, crypto_error());
        BIO_free(der);
    }
    free(data);
    return rc;
}

static int sign_document(const char *keysetName, const char *secret, const char *document,
                         const char *signedDoc, const char *fileNameAttrib)
{
    EVP_PKEY *key;
    X509 *cert;
    char *data = NULL;
    long size;
    BIO *in;
    int rc = open_keyset(keysetName, secret, &key, &cert);
    if (rc == BAPI_OK && !cert)
        rc = fail(BAPI_ERR_STATE, "%s holds no certificate", keysetName);
    if (rc == BAPI_OK)
        rc = read_file(document, &data, &size);
    if (rc == BAPI_OK) {
        in = BIO_new_mem_buf(data, size);
        rc = write_cms(signedDoc, 4, fileNameAttrib, CMS_sign(cert, key, NULL, in, CMS_BINARY));
        BIO_free(in);
    }
    free(data);
    X509_free(cert);
    EVP_PKEY_free(key);
    return rc;
}

int bapiSignDocument(const char *keyFilename, const char *password, const char *document,
                     const char *signedDoc, const char *fileNameAttrib)
{
    return finish(__func__, sign_document(keyFilename, password, document, signedDoc, fileNameAttrib));
}

/* The PIN opens the keyset; the PIN provider is a sign-in service, so the rest is only logged. */
int bapiSignDocumentWithPin(const char *custIdType, const char *custId, const char *pinProvider,
                            const char *pinType, const char *pin, int pinMethod,
                            const char *keysetName, const char *document, const char *signedDoc,
                            const char *fileNameAttrib)
{
    char call[1024];
    snprintf(call, sizeof call, "%s(%s, %s, %s, %s, %d)", __func__, custIdType, custId,
             pinProvider, pinType, pinMethod);
    return finish(call, sign_document(keysetName, pin, document, signedDoc, fileNameAttrib));
}

int bapiVerifySignature(const char *signedDoc, const char *certFilename, const char *document)
{
    CMS_ContentInfo *cms;
    X509 *cert = NULL;
    STACK_OF(X509) *signers = sk_X509_new_null();
    BIO *out = BIO_new(BIO_s_mem());
    int rc = read_cms(signedDoc, &cms);
    if (rc == BAPI_OK && !(cert = read_certificate(certFilename)))
        rc = fail(BAPI_ERR_FORMAT, "%s holds no certificate", certFilename);
    if (rc == BAPI_OK) {
        sk_X509_push(signers, cert);
        if (CMS_verify(cms, signers, NULL, NULL, out,
                       CMS_BINARY | CMS_NOINTERN | CMS_NO_SIGNER_CERT_VERIFY) != 1)
            rc = fail(BAPI_ERR_CRYPTO, "the signature in %s does not verify with %s: %s", signedDoc,
                      certFilename, crypto_error());
        else
            rc = write_output(document, -1, NULL, out);
    }
    BIO_free(out);
    sk_X509_free(signers);
    X509_free(cert);
    CMS_ContentInfo_free(cms);
    return finish(__func__, rc);
}

int bapiEncryptDocument(const char *keysetName, const char *document, int algoId,
                        const char *encryptedDoc, const char *fileNameAttrib)
{
    const EVP_CIPHER *cipher = algoId == 1 ? EVP_aes_128_cbc() : algoId == 2 ? EVP_aes_256_cbc() : NULL;
    X509 *cert = NULL;
    STACK_OF(X509) *recipients = sk_X509_new_null();
    char *data = NULL;
    long size;
    BIO *in;
    int rc = BAPI_OK;
    if (!cipher)
        rc = fail(BAPI_ERR_ARGUMENT, "unknown encryption algorithm %d", algoId);
    else if (!(cert = read_certificate(keysetName)))
        rc = fail(BAPI_ERR_FORMAT, "%s holds no certificate", keysetName);
    else
        rc = read_file(document, &data, &size);
    if (rc == BAPI_OK) {
        sk_X509_push(recipients, cert);
        in = BIO_new_mem_buf(data, size);
        rc = write_cms(encryptedDoc, 5, fileNameAttrib, CMS_encrypt(recipients, in, cipher, CMS_BINARY));
        BIO_free(in);
    }
    free(data);
    sk_X509_free(recipients);
    X509_free(cert);
    return finish(__func__, rc);
}

int bapiDecryptDocument(const char *keyFilename, const char *password, const char *encryptedDoc,
                        const char *document)
{
    EVP_PKEY *key;
    X509 *cert;
    CMS_ContentInfo *cms = NULL;
    BIO *out = BIO_new(BIO_s_mem());
    int rc = open_keyset(keyFilename, password, &key, &cert);
    if (rc == BAPI_OK)
        rc = read_cms(encryptedDoc, &cms);
    /* CMS_DEBUG_DECRYPT makes a key that is not a recipient's fail instead of giving random bytes. */
    if (rc == BAPI_OK && CMS_decrypt(cms, key, cert, NULL, out, CMS_BINARY | CMS_DEBUG_DECRYPT) != 1)
        rc = fail(BAPI_ERR_CRYPTO, "cannot decrypt %s with the key in %s: %s", encryptedDoc,
                  keyFilename, crypto_error());
    if (rc == BAPI_OK)
        rc = write_output(document, -1, NULL, out);
    BIO_free(out);
    CMS_ContentInfo_free(cms);
    X509_free(cert);
    EVP_PKEY_free(key);
    return finish(__func__, rc);
}

int bapiConnectLDAP(const char *connectName, int protocol, const char *location,
                    const char *userName, const char *password)
{
    if (!is_folder(location))
        return finish(__func__, fail(BAPI_ERR_ARGUMENT, "no directory at %s", location));
    return finish(__func__, open_connection(connectName, CONNECTION_DIRECTORY, location, userName));
}

int bapiDisconnectLDAP(const char *connectName)
{
    return finish(__func__, close_connection(connectName, CONNECTION_DIRECTORY));
}

/* Writes the certificate <folder><certName>.pem of the directory as PEM (mode 0) or DER (1). */
static int fetch_certificate(const char *connectName, const char *folder, const char *certName,
                             const char *certFilename, int mode)
{
    struct connection *c;
    char path[2048];
    X509 *cert = NULL;
    BIO *out = NULL;
    int rc = connected(connectName, CONNECTION_DIRECTORY, &c);
    if (rc == BAPI_OK && mode != 0 && mode != 1)
        rc = fail(BAPI_ERR_ARGUMENT, "unknown certificate mode %d", mode);
    if (rc == BAPI_OK) {
        snprintf(path, sizeof path, "%s/%s%s.pem", c->folder, folder, certName);
        if (!(cert = read_certificate(path)))
            rc = fail(BAPI_ERR_ARGUMENT, "no certificate %s in the directory", certName);
    }
    if (rc == BAPI_OK && (!(out = BIO_new_file(certFilename, "wb")) ||
                          !(mode ? i2d_X509_bio(out, cert) : PEM_write_bio_X509(out, cert))))
        rc = fail(BAPI_ERR_FILE, "cannot write %s", certFilename);
    BIO_free(out);
    X509_free(cert);
    return rc;
}

int bapiGetUserCertificate(const char *connectName, const char *certName, const char *certFilename,
                           int mode)
{
    return finish(__func__, fetch_certificate(connectName, "", certName, certFilename, mode));
}

int bapiGetCAcertificate(const char *connectName, const char *certName, const char *password,
                         const char *certFilename, int mode)
{
    return finish(__func__, fetch_certificate(connectName, "ca/", certName, certFilename, mode));
}
