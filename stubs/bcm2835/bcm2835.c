/* Stand-in for libbcm2835, the Raspberry Pi GPIO library, for machines without the device:
 * the six functions that RPiGPIODriver's GPIOInterface imports. Each pin's level lives in a file
 * named after its GPIO number, in the folder that BCM2835_DIR names (/tmp/bcm2835 when unset). */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

static void pin_path(char *path, size_t size, unsigned int pin)
{
    const char *dir = getenv("BCM2835_DIR");
    if (dir == NULL || dir[0] == '\0')
    {
        dir = "/tmp/bcm2835";
    }
    mkdir(dir, 0755);
    snprintf(path, size, "%s/%u", dir, pin);
}

int bcm2835_init(void)
{
    return 1;
}

int bcm2835_close(void)
{
    return 1;
}

void bcm2835_gpio_fsel(unsigned int pin, int mode_out)
{
}

void bcm2835_gpio_set_pud(unsigned int pin, unsigned int pud)
{
}

void bcm2835_gpio_write(unsigned int pin, int value)
{
    char path[4096];
    pin_path(path, sizeof(path), pin);
    FILE *file = fopen(path, "w");
    if (file != NULL)
    {
        fprintf(file, "%d\n", value ? 1 : 0);
        fclose(file);
    }
}

int bcm2835_gpio_lev(unsigned int pin)
{
    char path[4096];
    int level = 0;
    pin_path(path, sizeof(path), pin);
    FILE *file = fopen(path, "r");
    if (file != NULL)
    {
        if (fscanf(file, "%d", &level) != 1)
        {
            level = 0;
        }
        fclose(file);
    }
    return level ? 1 : 0;
}
