/*
 * Stand-in for the native CMS middleware library (CMSSCardDLL) and the smart card behind it, which can't be had here.
 * It exports what CMSSCardCommonCPPCore.OnMapDLLMethods maps, with the parameters of the delegates of
 * CMSSCardDLLCommonDelegateContract, and returns CommonReturnCode numbers.
 *
 * The card is a folder tree under the directory named by the environment variable SCARD_STUB_DIR, read at each call:
 *     <reader name>/                one folder a reader: atr (hex text), serial, userpin, adminpin, tries (3 when absent)
 *     <reader name>/<container>/    one folder a key container: keyspec (1 or 2), key.pem, cert.der, certname
 * Built with gcc against OpenSSL's libcrypto.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

/* CommonReturnCode numbers, as HSUtils fixes them. */
enum
{
    RC_OK = 0,
    RC_FAILED = 1,
    RC_INVALIDDATA = 3,
    RC_INVALIDARGS = 4,
    RC_KEYCONTAINERNOTFOUND = 8, /* also NoCertificateFound */
    RC_CARDISBLOCKED = 17,
    RC_LOGONFAILED = 18,
};

/* CardContentCMSValidity findings. */
enum
{
    VALIDITY_VALID = 0,
    VALIDITY_NO_KEY_CONTAINERS = 60,
    VALIDITY_CERTIFICATE_MISSING = 61,
    VALIDITY_KEY_MISSING = 62,
};

/* KeyContainerInfoFlags. */
enum
{
    KCI_AT_SIGNATURE = 0x0001,
    KCI_AT_KEYEXCHANGE = 0x0002,
    KCI_CERTDATA = 0x0004,
};

#define MAX_TRIES 3

typedef struct
{
    char *containerName;
    unsigned int containerFlags;
    int appletID;
} HSKEYCONTINFO;

static int log_call(const char *logFilePath, const char *call, int result)
{
    if ((logFilePath != NULL) && (logFilePath[0] != '\0'))
    {
        FILE *logFile = fopen(logFilePath, "a");

        if (logFile != NULL)
        {
            fprintf(logFile, "%s returned %d\n", call, result);
            fclose(logFile);
        }
    }

    return result;
}

static int reader_dir(const char *readerName, char *path, size_t size)
{
    const char *cardRoot = getenv("SCARD_STUB_DIR");
    struct stat st;

    if ((cardRoot == NULL) || (readerName == NULL) || (readerName[0] == '\0'))
    {
        return RC_FAILED;
    }

    snprintf(path, size, "%s/%s", cardRoot, readerName);
    return ((stat(path, &st) == 0) && S_ISDIR(st.st_mode)) ? RC_OK : RC_FAILED;
}

static char *join(const char *dir, const char *name)
{
    size_t size = strlen(dir) + strlen(name) + 2;
    char *path = malloc(size);

    snprintf(path, size, "%s/%s", dir, name);
    return path;
}

static int exists(const char *dir, const char *name)
{
    char *path = join(dir, name);
    int found = (access(path, F_OK) == 0);

    free(path);
    return found;
}

/* Reads a whole file into a NUL-terminated buffer. */
static unsigned char *read_path(const char *path, long *length)
{
    FILE *file = fopen(path, "rb");
    unsigned char *data = NULL;
    long size;

    if (file == NULL)
    {
        return NULL;
    }

    fseek(file, 0, SEEK_END);
    size = ftell(file);
    fseek(file, 0, SEEK_SET);
    data = malloc(size + 1);
    if (fread(data, 1, size, file) != (size_t)size)
    {
        free(data);
        data = NULL;
    }
    else
    {
        data[size] = '\0';
        if (length != NULL)
        {
            *length = size;
        }
    }

    fclose(file);
    return data;
}

static unsigned char *read_file(const char *dir, const char *name, long *length)
{
    char *path = join(dir, name);
    unsigned char *data = read_path(path, length);

    free(path);
    return data;
}

/* Reads a text file without its trailing white space. */
static char *read_text(const char *dir, const char *name)
{
    char *text = (char *)read_file(dir, name, NULL);
    size_t length = (text != NULL) ? strlen(text) : 0;

    while ((length > 0) && ((text[length - 1] == '\n') || (text[length - 1] == '\r') || (text[length - 1] == ' ') || (text[length - 1] == '\t')))
    {
        text[--length] = '\0';
    }

    return text;
}

static int read_int(const char *dir, const char *name, int absent)
{
    char *text = read_text(dir, name);
    int value = (text != NULL) ? atoi(text) : absent;

    free(text);
    return value;
}

static int write_file(const char *dir, const char *name, const void *data, size_t length)
{
    char *path = join(dir, name);
    FILE *file = fopen(path, "wb");
    int written = 0;

    free(path);
    if (file != NULL)
    {
        written = (fwrite(data, 1, length, file) == length);
        fclose(file);
    }

    return written ? RC_OK : RC_FAILED;
}

static int write_int(const char *dir, const char *name, int value)
{
    char text[16];

    snprintf(text, sizeof(text), "%d\n", value);
    return write_file(dir, name, text, strlen(text));
}

/* Checks the user PIN: a wrong one costs a try, a right one restores the tries, none left blocks the card. */
static int check_user_pin(const char *readerPath, const char *pin, int *triesLeft)
{
    char *userPin = read_text(readerPath, "userpin");
    int tries = read_int(readerPath, "tries", MAX_TRIES);
    int result;

    if ((userPin == NULL) || (pin == NULL))
    {
        result = RC_FAILED;
    }
    else if (tries <= 0)
    {
        tries = 0;
        result = RC_CARDISBLOCKED;
    }
    else if (strcmp(pin, userPin) == 0)
    {
        tries = MAX_TRIES;
        result = write_int(readerPath, "tries", tries);
    }
    else
    {
        tries--;
        write_int(readerPath, "tries", tries);
        result = (tries == 0) ? RC_CARDISBLOCKED : RC_LOGONFAILED;
    }

    if (triesLeft != NULL)
    {
        *triesLeft = tries;
    }

    free(userPin);
    return result;
}

static int check_admin_pin(const char *readerPath, const char *pin)
{
    char *adminPin = read_text(readerPath, "adminpin");
    int result = (adminPin == NULL) ? RC_FAILED : (strcmp(pin, adminPin) == 0) ? RC_OK : RC_LOGONFAILED;

    free(adminPin);
    return result;
}

static int compare_names(const void *left, const void *right)
{
    return strcmp(*(char *const *)left, *(char *const *)right);
}

/* Lists the sub-folders of a folder, sorted, in a NULL-terminated array. */
static char **list_dirs(const char *path, unsigned int *count)
{
    DIR *dir = opendir(path);
    struct dirent *entry;
    char **names = calloc(1, sizeof(char *));
    unsigned int n = 0;

    while ((dir != NULL) && ((entry = readdir(dir)) != NULL))
    {
        char *entryPath;
        struct stat st;

        if (entry->d_name[0] == '.')
        {
            continue;
        }

        entryPath = join(path, entry->d_name);
        if ((stat(entryPath, &st) == 0) && S_ISDIR(st.st_mode))
        {
            names = realloc(names, (n + 2) * sizeof(char *));
            names[n++] = strdup(entry->d_name);
            names[n] = NULL;
        }
        free(entryPath);
    }

    if (dir != NULL)
    {
        closedir(dir);
    }

    qsort(names, n, sizeof(char *), compare_names);
    *count = n;
    return names;
}

static void free_names(char **names)
{
    for (char **name = names; (names != NULL) && (*name != NULL); name++)
    {
        free(*name);
    }

    free(names);
}

static X509 *load_cert(const char *containerPath)
{
    long length = 0;
    unsigned char *data = read_file(containerPath, "cert.der", &length);
    const unsigned char *cursor = data;
    X509 *cert = (data != NULL) ? d2i_X509(NULL, &cursor, length) : NULL;

    free(data);
    return cert;
}

/* The subject in the form of .NET's X509Certificate2.Subject: most specific first, ", " between. */
static char *subject_of(X509 *cert)
{
    BIO *bio = BIO_new(BIO_s_mem());
    char *subject;
    char *text;
    long length;

    X509_NAME_print_ex(bio, X509_get_subject_name(cert), 0,
                       XN_FLAG_SEP_CPLUS_SPC | XN_FLAG_DN_REV | XN_FLAG_FN_SN | ASN1_STRFLGS_UTF8_CONVERT);
    length = BIO_get_mem_data(bio, &text);
    subject = strndup(text, length);
    BIO_free(bio);
    return subject;
}

static unsigned char *der_of(X509 *cert, unsigned int *length)
{
    int size = i2d_X509(cert, NULL);
    unsigned char *der = malloc(size);
    unsigned char *cursor = der;

    i2d_X509(cert, &cursor);
    *length = (unsigned int)size;
    return der;
}

static void remove_container(const char *containerPath)
{
    DIR *dir = opendir(containerPath);
    struct dirent *entry;

    while ((dir != NULL) && ((entry = readdir(dir)) != NULL))
    {
        if ((strcmp(entry->d_name, ".") != 0) && (strcmp(entry->d_name, "..") != 0))
        {
            char *path = join(containerPath, entry->d_name);
            unlink(path);
            free(path);
        }
    }

    if (dir != NULL)
    {
        closedir(dir);
    }

    rmdir(containerPath);
}

static int keyspec_of_cert_type(const char *certType)
{
    return (strcmp(certType, "AT_KEYEXCHANGE") == 0) ? 1 : (strcmp(certType, "AT_SIGNATURE") == 0) ? 2 : 0;
}

/* Builds a subject from "CN=..., O=...", most specific first as .NET writes it. */
static X509_NAME *parse_dn(const char *CDN)
{
    char *copy = strdup(CDN);
    char *parts[32];
    int count = 0;
    X509_NAME *name = X509_NAME_new();

    for (char *part = strtok(copy, ","); (part != NULL) && (count < 32); part = strtok(NULL, ","))
    {
        parts[count++] = part;
    }

    for (int i = count - 1; i >= 0; i--)
    {
        char *field = parts[i] + strspn(parts[i], " ");
        char *value = strchr(field, '=');
        char *end;

        if (value == NULL)
        {
            X509_NAME_free(name);
            name = NULL;
            break;
        }

        for (end = value; (end > field) && (end[-1] == ' '); end--)
        {
        }
        *end = '\0';
        value++;
        value += strspn(value, " ");

        if (X509_NAME_add_entry_by_txt(name, field, MBSTRING_UTF8, (const unsigned char *)value, -1, -1, 0) != 1)
        {
            X509_NAME_free(name);
            name = NULL;
            break;
        }
    }

    free(copy);
    return name;
}

static uint32_t read32(const unsigned char *data)
{
    return data[0] | (data[1] << 8) | (data[2] << 16) | ((uint32_t)data[3] << 24);
}

static uint16_t read16(const unsigned char *data)
{
    return (uint16_t)(data[0] | (data[1] << 8));
}

/* Finds the file's VS_FIXEDFILEINFO through its PE resource directory (RT_VERSION) and gives its major file version. */
static int pe_major_version(const unsigned char *file, size_t size, unsigned int *major)
{
#define IN_FILE(offset, length) ((size_t)(offset) + (size_t)(length) <= size)
    uint32_t pe, rsrcRVA, sectionVA = 0, sectionRaw = 0;
    const unsigned char *optional, *sections, *dir;
    uint16_t sectionCount, optionalSize, magic;
    size_t dirsOffset, rsrc = 0;
    int found = 0;

    if (!IN_FILE(0, 0x40) || (file[0] != 'M') || (file[1] != 'Z'))
    {
        return RC_INVALIDDATA;
    }

    pe = read32(file + 0x3C);
    if (!IN_FILE(pe, 24) || (memcmp(file + pe, "PE\0\0", 4) != 0))
    {
        return RC_INVALIDDATA;
    }

    sectionCount = read16(file + pe + 6);
    optionalSize = read16(file + pe + 20);
    optional = file + pe + 24;
    magic = IN_FILE(pe + 24, 2) ? read16(optional) : 0;
    dirsOffset = (magic == 0x20b) ? 112 : 96;
    if (!IN_FILE(pe + 24, optionalSize) || (optionalSize < dirsOffset + 24) || !IN_FILE(pe + 24 + optionalSize, sectionCount * 40))
    {
        return RC_INVALIDDATA;
    }

    rsrcRVA = read32(optional + dirsOffset + 16);
    sections = optional + optionalSize;
    for (uint16_t i = 0; (i < sectionCount) && !found; i++)
    {
        const unsigned char *section = sections + i * 40;
        uint32_t va = read32(section + 12), virtualSize = read32(section + 8), rawSize = read32(section + 16);

        if ((rsrcRVA != 0) && (rsrcRVA >= va) && (rsrcRVA < va + (virtualSize > rawSize ? virtualSize : rawSize)))
        {
            sectionVA = va;
            sectionRaw = read32(section + 20);
            rsrc = sectionRaw + (rsrcRVA - va);
            found = 1;
        }
    }

    if (!found)
    {
        return RC_INVALIDDATA;
    }

    /* Type level: the RT_VERSION (16) entry; name and language levels: the first entry. */
    dir = file + rsrc;
    for (int level = 0; level < 3; level++)
    {
        uint32_t entryCount, target = 0;

        if (!IN_FILE(dir - file, 16))
        {
            return RC_INVALIDDATA;
        }

        entryCount = read16(dir + 12) + read16(dir + 14);
        found = 0;
        for (uint32_t i = 0; (i < entryCount) && !found && IN_FILE(dir - file + 16 + i * 8, 8); i++)
        {
            const unsigned char *entry = dir + 16 + i * 8;

            if ((level > 0) || (read32(entry) == 16))
            {
                target = read32(entry + 4);
                found = 1;
            }
        }

        if (!found || ((level < 2) != ((target & 0x80000000u) != 0)))
        {
            return RC_INVALIDDATA;
        }

        dir = file + rsrc + (target & 0x7FFFFFFFu);
    }

    if (IN_FILE(dir - file, 8))
    {
        size_t data = sectionRaw + (read32(dir) - sectionVA);
        uint32_t dataSize = read32(dir + 4);

        for (uint32_t offset = 0; (offset + 12 <= dataSize) && IN_FILE(data + offset, 12); offset += 4)
        {
            if (read32(file + data + offset) == 0xFEEF04BDu)
            {
                *major = read32(file + data + offset + 8) >> 16;
                return RC_OK;
            }
        }
    }

    return RC_INVALIDDATA;
#undef IN_FILE
}

int GetFileVersion(const char *filePath, char **versionNo, unsigned int *versionNoLen, const char *logFilePath)
{
    char text[16];
    long size = 0;
    unsigned char *file = read_path(filePath, &size);
    unsigned int major = 0;
    int result;

    *versionNo = NULL;
    *versionNoLen = 0;
    result = (file == NULL) ? RC_FAILED : pe_major_version(file, (size_t)size, &major);
    free(file);

    if (result == RC_OK)
    {
        snprintf(text, sizeof(text), "%u", major);
        *versionNo = strdup(text);
        *versionNoLen = (unsigned int)strlen(text);
    }

    return log_call(logFilePath, "GetFileVersion", result);
}

/* Hands back one text file of the reader's folder. */
static int reader_text(const char *readerName, const char *fileName, char **text, unsigned int *textLen)
{
    char readerPath[4096];
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));

    *text = NULL;
    *textLen = 0;
    if (result == RC_OK)
    {
        *text = read_text(readerPath, fileName);
        result = (*text != NULL) ? RC_OK : RC_FAILED;
        *textLen = (*text != NULL) ? (unsigned int)strlen(*text) : 0;
    }

    return result;
}

int GetSCardATR(const char *readerName, char **ATR, unsigned int *ATRLen, const char *logFilePath)
{
    return log_call(logFilePath, "GetSCardATR", reader_text(readerName, "atr", ATR, ATRLen));
}

int GetSmartCardSerialNumber(const char *readerName, char **cardSerialNo, unsigned int *cardSerialNoLen, const char *logFilePath)
{
    return log_call(logFilePath, "GetSmartCardSerialNumber", reader_text(readerName, "serial", cardSerialNo, cardSerialNoLen));
}

int GetListOfSmartCardReaders(char ***cardReaders, unsigned int *cardReadersNum, const char *logFilePath)
{
    const char *cardRoot = getenv("SCARD_STUB_DIR");

    *cardReaders = NULL;
    *cardReadersNum = 0;
    if (cardRoot == NULL)
    {
        return log_call(logFilePath, "GetListOfSmartCardReaders", RC_FAILED);
    }

    *cardReaders = list_dirs(cardRoot, cardReadersNum);
    return log_call(logFilePath, "GetListOfSmartCardReaders", RC_OK);
}

int ValidateSmartCardPin(const char *readerName, const char *userType, const char *pinNumber, int *retries, const char *logFilePath)
{
    char readerPath[4096];
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));
    int tries = -1;

    *retries = -1;
    if (result == RC_OK)
    {
        if (strcmp(userType, "USER") == 0)
        {
            result = check_user_pin(readerPath, pinNumber, &tries);
            /* On success the user type (USER = 1) is handed back, else the tries left. */
            *retries = (result == RC_OK) ? 1 : tries;
        }
        else if (strcmp(userType, "ADMIN") == 0)
        {
            result = check_admin_pin(readerPath, pinNumber);
            *retries = (result == RC_OK) ? 2 : -1;
        }
        else
        {
            result = RC_INVALIDARGS;
        }
    }

    return log_call(logFilePath, "ValidateSmartCardPin", result);
}

/* Checks the user or the admin PIN, then writes a new PIN; a user PIN written with the admin PIN unblocks the card. */
static int set_pin(const char *readerName, int withAdminPin, const char *pin, const char *pinFile, const char *newPin)
{
    char readerPath[4096];
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));

    if (result == RC_OK)
    {
        result = withAdminPin ? check_admin_pin(readerPath, pin) : check_user_pin(readerPath, pin, NULL);
    }

    if (result == RC_OK)
    {
        result = write_file(readerPath, pinFile, newPin, strlen(newPin));
    }

    if ((result == RC_OK) && withAdminPin && (strcmp(pinFile, "userpin") == 0))
    {
        result = write_int(readerPath, "tries", MAX_TRIES);
    }

    return result;
}

int ChangeSmartCardUserPin(const char *readerName, const char *currentPin, const char *newPin, const char *logFilePath)
{
    return log_call(logFilePath, "ChangeSmartCardUserPin", set_pin(readerName, 0, currentPin, "userpin", newPin));
}

int ChangeSmartCardAdminPin(const char *readerName, const char *currentPin, const char *newPin, const char *logFilePath)
{
    return log_call(logFilePath, "ChangeSmartCardAdminPin", set_pin(readerName, 1, currentPin, "adminpin", newPin));
}

int UnblockSmartCardPin(const char *readerName, const char *adminPin, const char *unblockPin, const char *logFilePath)
{
    return log_call(logFilePath, "UnblockSmartCardPin", set_pin(readerName, 1, adminPin, "userpin", unblockPin));
}

/* Finds the reader's folder, checks the user PIN and gives the key container's folder, creating it when asked. */
static int open_container(const char *readerName, const char *userPin, const char *keyContainerName, int create, char *path, size_t size)
{
    char readerPath[2048];
    struct stat st;
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));

    if ((result == RC_OK) && (userPin != NULL))
    {
        result = check_user_pin(readerPath, userPin, NULL);
    }

    if (result == RC_OK)
    {
        snprintf(path, size, "%s/%s", readerPath, keyContainerName);
        if (create)
        {
            mkdir(path, 0755);
        }

        result = ((stat(path, &st) == 0) && S_ISDIR(st.st_mode)) ? RC_OK : create ? RC_FAILED : RC_KEYCONTAINERNOTFOUND;
    }

    return result;
}

int CreateKeyPairAndCSR(const char *readerName, const char *keyContainerName, const char *userPin, const char *certType, unsigned int keySize,
                        const char *CDN, char **CSR, unsigned int *CSRLen, const char *logFilePath)
{
    char containerPath[4096];
    int keySpec = keyspec_of_cert_type(certType);
    X509_NAME *subject = parse_dn(CDN);
    EVP_PKEY *key = NULL;
    X509_REQ *request = NULL;
    int result = ((keySpec == 0) || (subject == NULL)) ? RC_INVALIDARGS : RC_OK;

    *CSR = NULL;
    *CSRLen = 0;
    if (result == RC_OK)
    {
        result = open_container(readerName, userPin, keyContainerName, 1, containerPath, sizeof(containerPath));
    }

    if (result == RC_OK)
    {
        key = EVP_RSA_gen(keySize);
        request = X509_REQ_new();
        result = ((key != NULL) && (request != NULL) && X509_REQ_set_version(request, 0) && X509_REQ_set_subject_name(request, subject) &&
                  X509_REQ_set_pubkey(request, key) && (X509_REQ_sign(request, key, EVP_sha256()) > 0)) ? RC_OK : RC_FAILED;
    }

    if (result == RC_OK)
    {
        char *keyPath = join(containerPath, "key.pem");
        FILE *keyFile = fopen(keyPath, "w");
        int derLength = i2d_X509_REQ(request, NULL);
        unsigned char *der = malloc(derLength);
        unsigned char *cursor = der;

        i2d_X509_REQ(request, &cursor);
        *CSR = malloc(4 * ((derLength + 2) / 3) + 1);
        *CSRLen = (unsigned int)EVP_EncodeBlock((unsigned char *)*CSR, der, derLength);
        result = ((keyFile != NULL) && PEM_write_PrivateKey(keyFile, key, NULL, NULL, 0, NULL, NULL)) ? write_int(containerPath, "keyspec", keySpec) : RC_FAILED;

        if (keyFile != NULL)
        {
            fclose(keyFile);
        }

        free(keyPath);
        free(der);
    }

    X509_NAME_free(subject);
    X509_REQ_free(request);
    EVP_PKEY_free(key);
    return log_call(logFilePath, "CreateKeyPairAndCSR", result);
}

int ImportCertificate(const char *readerName, const char *certificateName, const char *keyContainerName, const char *userPin, int certType,
                      const unsigned char *certData, unsigned int certDataLen, const char *logFilePath)
{
    char containerPath[4096];
    const unsigned char *cursor = certData;
    X509 *cert = d2i_X509(NULL, &cursor, certDataLen);
    int result;

    if (cert == NULL)
    {
        BIO *bio = BIO_new_mem_buf(certData, (int)certDataLen);
        cert = PEM_read_bio_X509(bio, NULL, NULL, NULL);
        BIO_free(bio);
    }

    result = (cert == NULL) ? RC_INVALIDDATA : open_container(readerName, userPin, keyContainerName, 1, containerPath, sizeof(containerPath));

    if (result == RC_OK)
    {
        unsigned int derLength = 0;
        unsigned char *der = der_of(cert, &derLength);

        result = write_file(containerPath, "cert.der", der, derLength);
        free(der);
    }

    if ((result == RC_OK) && (certificateName != NULL) && (certificateName[0] != '\0'))
    {
        result = write_file(containerPath, "certname", certificateName, strlen(certificateName));
    }

    if ((result == RC_OK) && !exists(containerPath, "keyspec"))
    {
        result = write_int(containerPath, "keyspec", certType);
    }

    X509_free(cert);
    return log_call(logFilePath, "ImportCertificate", result);
}

int GetCertificateByKeyContainerName(const char *readerName, const char *keyContainerName, const char *pinNumber, unsigned char **certificateData,
                                     unsigned int *certificateDataLen, char **subject, unsigned int *subjectLen, const char *logFilePath)
{
    char containerPath[4096];
    int result = open_container(readerName, NULL, keyContainerName, 0, containerPath, sizeof(containerPath));
    X509 *cert = (result == RC_OK) ? load_cert(containerPath) : NULL;

    *certificateData = NULL;
    *subject = NULL;
    *certificateDataLen = *subjectLen = 0;
    if ((result == RC_OK) && (cert == NULL))
    {
        result = RC_KEYCONTAINERNOTFOUND;
    }

    if (result == RC_OK)
    {
        *certificateData = der_of(cert, certificateDataLen);
        *subject = subject_of(cert);
        *subjectLen = (unsigned int)strlen(*subject);
    }

    X509_free(cert);
    return log_call(logFilePath, "GetCertificateByKeyContainerName", result);
}

int GetNHSCertDetails(const char *readerName, const char *searchDN, unsigned int searchDNLen, char **outSubject, unsigned int *outSubjectLen,
                      unsigned char **certificateData, unsigned int *certificateDataLen, const char *logFilePath)
{
    char readerPath[4096];
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));
    unsigned int count = 0;
    char **containers = (result == RC_OK) ? list_dirs(readerPath, &count) : NULL;

    *outSubject = NULL;
    *certificateData = NULL;
    *outSubjectLen = *certificateDataLen = 0;
    if (result == RC_OK)
    {
        result = RC_KEYCONTAINERNOTFOUND;
    }

    for (unsigned int i = 0; (i < count) && (result != RC_OK); i++)
    {
        char *containerPath = join(readerPath, containers[i]);
        X509 *cert = load_cert(containerPath);
        char *subject = (cert != NULL) ? subject_of(cert) : NULL;

        if ((subject != NULL) && (strstr(subject, searchDN) != NULL))
        {
            *outSubject = subject;
            *outSubjectLen = (unsigned int)strlen(subject);
            *certificateData = der_of(cert, certificateDataLen);
            result = RC_OK;
        }
        else
        {
            free(subject);
        }

        X509_free(cert);
        free(containerPath);
    }

    free_names(containers);
    return log_call(logFilePath, "GetNHSCertDetails", result);
}

int EnumerateKeyContainers(const char *readerName, char ***keyContainers, unsigned int *keyContainersNum, const char *logFilePath)
{
    char readerPath[4096];
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));

    *keyContainers = NULL;
    *keyContainersNum = 0;
    if (result == RC_OK)
    {
        *keyContainers = list_dirs(readerPath, keyContainersNum);
        if (*keyContainersNum == 0)
        {
            free_names(*keyContainers);
            *keyContainers = NULL;
        }
    }

    return log_call(logFilePath, "EnumerateKeyContainers", result);
}

int DeleteByKeyContainerName(const char *readerName, const char *pinCode, const char *keyContainerName, const char *logFilePath)
{
    char containerPath[4096];
    int result = open_container(readerName, pinCode, keyContainerName, 0, containerPath, sizeof(containerPath));

    if (result == RC_OK)
    {
        remove_container(containerPath);
    }

    return log_call(logFilePath, "DeleteByKeyContainerName", result);
}

int DeleteAllKeyContainers(const char *readerName, const char *userPin, const char *logFilePath)
{
    char readerPath[4096];
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));
    unsigned int count = 0;
    char **containers = NULL;

    if (result == RC_OK)
    {
        result = check_user_pin(readerPath, userPin, NULL);
    }

    if (result == RC_OK)
    {
        containers = list_dirs(readerPath, &count);
        result = (count == 0) ? RC_KEYCONTAINERNOTFOUND : RC_OK;
    }

    for (unsigned int i = 0; i < count; i++)
    {
        char *containerPath = join(readerPath, containers[i]);
        remove_container(containerPath);
        free(containerPath);
    }

    free_names(containers);
    return log_call(logFilePath, "DeleteAllKeyContainers", result);
}

int CheckSmartCardContentValidity(const char *readerName, HSKEYCONTINFO **keyContInfoList, unsigned int *keyContInfoListLen, const char *logFilePath)
{
    char readerPath[4096];
    int result = reader_dir(readerName, readerPath, sizeof(readerPath));
    unsigned int count = 0;
    char **containers = (result == RC_OK) ? list_dirs(readerPath, &count) : NULL;

    *keyContInfoList = NULL;
    *keyContInfoListLen = 0;
    if (result != RC_OK)
    {
        return log_call(logFilePath, "CheckSmartCardContentValidity", -result);
    }

    result = (count == 0) ? VALIDITY_NO_KEY_CONTAINERS : VALIDITY_VALID;
    if (count > 0)
    {
        *keyContInfoList = calloc(count + 1, sizeof(HSKEYCONTINFO));
        *keyContInfoListLen = count;
    }

    for (unsigned int i = 0; i < count; i++)
    {
        char *containerPath = join(readerPath, containers[i]);
        HSKEYCONTINFO *info = &(*keyContInfoList)[i];

        info->containerName = strdup(containers[i]);
        info->containerFlags = (read_int(containerPath, "keyspec", 0) == 2) ? KCI_AT_SIGNATURE : KCI_AT_KEYEXCHANGE;
        info->appletID = 0;
        if (exists(containerPath, "cert.der"))
        {
            info->containerFlags |= KCI_CERTDATA;
        }
        else if (result == VALIDITY_VALID)
        {
            result = VALIDITY_CERTIFICATE_MISSING;
        }

        if (!exists(containerPath, "key.pem") && (result == VALIDITY_VALID))
        {
            result = VALIDITY_KEY_MISSING;
        }

        free(containerPath);
    }

    free_names(containers);
    return log_call(logFilePath, "CheckSmartCardContentValidity", result);
}

void FreeStringData(char **stringData)
{
    if (stringData != NULL)
    {
        free(*stringData);
        *stringData = NULL;
    }
}

void FreeAllocatedStringArray(char ***stringArray)
{
    if (stringArray != NULL)
    {
        free_names(*stringArray);
        *stringArray = NULL;
    }
}

void FreeBYTEArray(unsigned char **byteArray)
{
    if (byteArray != NULL)
    {
        free(*byteArray);
        *byteArray = NULL;
    }
}

void FreeHSKEYCONTINFOArray(HSKEYCONTINFO **keyContInfoArray)
{
    if ((keyContInfoArray != NULL) && (*keyContInfoArray != NULL))
    {
        for (HSKEYCONTINFO *info = *keyContInfoArray; info->containerName != NULL; info++)
        {
            free(info->containerName);
        }

        free(*keyContInfoArray);
        *keyContInfoArray = NULL;
    }
}
