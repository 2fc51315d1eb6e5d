#import <Foundation/Foundation.h>

@interface SharingPlugin : NSObject
@end
