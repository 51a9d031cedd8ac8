/* RoboKit RS library: compiled with the program for the board's ATmega328P (16 MHz). */
#ifndef ROBOKIT_RS_H
#define ROBOKIT_RS_H

#ifndef F_CPU
#define F_CPU 16000000UL
#endif

#include <avr/io.h>
#include <util/delay.h>

#endif
