/*
 * Stand-in for UpdateDetector.dll, the licence, update and ads vendor's native library that
 * TornedexShareware calls. The vendor's library cannot be had here, so this plain stand-in
 * lets the component's own code run: activation always refuses, no update is ever found and
 * there is no advertisement. Mono finds it through the dllmap in JcControl.dll.config.
 */
#include <stdlib.h>

static int company_id;

void SetCompanyID(int id)
{
    company_id = id;
}

/* Always refused: no key, setting or date lets an activation pass. */
int FreewareUserActivate(int product_id, int version_type)
{
    (void)product_id;
    (void)version_type;
    return 0;
}

/* No update is found. */
long DetectUpdateThreadProc2(const char *product_id, const char *software_name,
                             const char *software_version, const char *download_url, int version_type)
{
    (void)product_id; (void)software_name; (void)software_version; (void)download_url; (void)version_type;
    return 0;
}

/* No advertisement: an empty string, allocated with malloc because the caller frees it. */
char *GetAdvertisementURL(const char *ads_code)
{
    (void)ads_code;
    char *url = malloc(1);
    url[0] = '\0';
    return url;
}
