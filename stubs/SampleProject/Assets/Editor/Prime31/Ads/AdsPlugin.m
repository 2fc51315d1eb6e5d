#import <Foundation/Foundation.h>

void _adsInit() {}
