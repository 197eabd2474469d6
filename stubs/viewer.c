/* Stand-in for the microscope viewer that the program carries as Eureka.Original.exe. The real
   viewer is a Windows program that cannot be had here; this native program only runs until it is
   ended, so that SearchForm can start it, find it by name and path, and adopt it. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
