#include "RoboKit_RS.h"
